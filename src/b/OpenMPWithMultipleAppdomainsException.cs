/*
 * Defines an empty serializable exception type with a default constructor and a serialization
 * constructor.
 */
using System;
using msclr.interop;
using std;

namespace b
{
    [Serializable]
    class OpenMPWithMultipleAppdomainsException : Exception
    {

         /// <summary>
         /// Lets serialization rebuild the exception from its stored data.
         /// </summary>
         protected OpenMPWithMultipleAppdomainsException(
                    System.Runtime.Serialization.SerializationInfo info,
                    System.Runtime.Serialization.StreamingContext context)
                : base(info, context) { }

        public OpenMPWithMultipleAppdomainsException() { }
    }
}
