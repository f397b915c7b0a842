/*
 * Checks ExceptionMessagesHolder with C strings: no message throws nothing, one throws a plain
 * Exception, and several throw an AggregateException in insertion order, until Clear empties the
 * holder.
 */
using System;
using System.Linq;
using c;
using Xunit;

namespace jp2lib.Tests
{
    public class ExceptionMessagesHolderTests
    {
        private static unsafe void Add(ExceptionMessagesHolder holder, string text)
        {
            // Add takes a NUL-terminated pointer, so the terminator is appended and the bytes are
            // pinned during the call.
            fixed (byte* bytes = System.Text.Encoding.ASCII.GetBytes(text + "\0"))
            {
                holder.Add((sbyte*)bytes);
            }
        }

        [Fact]
        public void ThrowsNothingForNoMessageOneExceptionForOneAndAnAggregateInOrderForSeveral()
        {
            var holder = new ExceptionMessagesHolder();
            holder.ThrowExceptionIfExists();

            Add(holder, "first");
            var single = Assert.Throws<Exception>(() => holder.ThrowExceptionIfExists());
            Assert.Equal("first", single.Message);

            Add(holder, "second");
            // "first" is still present, so throwing does not empty the holder.
            var several = Assert.Throws<AggregateException>(() => holder.ThrowExceptionIfExists());
            Assert.Equal(new[] { "first", "second" }, several.InnerExceptions.Select(e => e.Message));

            holder.Clear();
            holder.ThrowExceptionIfExists();
        }
    }
}
