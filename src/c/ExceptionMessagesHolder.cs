/*
 * Gathers native codec messages as strings and later turns them into one thrown exception.
 */
using System;
using System.Collections.Generic;
using msclr.interop;
using std;

namespace c
{
    class ExceptionMessagesHolder
    {
        private readonly List<string> _messages = new List<string>();

        public unsafe void Add(sbyte* msg)
        {
            // The string constructor reads the null-terminated bytes using the system's default
            // ANSI code page.
            _messages.Add(new string(msg));
        }

        public void Clear()
        {
            _messages.Clear();
        }

        /// <summary>
        /// With no messages this returns normally; one message throws a plain Exception, two or
        /// more throw an AggregateException holding one Exception per message in the order they
        /// were added.
        /// </summary>
        public void ThrowExceptionIfExists()
        {
            if (_messages.Count == 1)
            {
                throw new System.Exception(_messages[0]);
            }
            if (_messages.Count > 1)
            {
                var messages = new System.Exception[_messages.Count];
                for (var i = 0; i < _messages.Count; ++i)
                {
                    messages[i] = new System.Exception(_messages[i]);
                }
                throw new AggregateException(messages);
            }
        }
    }
}
