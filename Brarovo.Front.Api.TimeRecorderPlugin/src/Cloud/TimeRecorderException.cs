/*
 * Exception type for time recorder failures. Only the three-string constructor fills
 * StatusResponseCloud, producing a ready-made error status. The other constructors leave that
 * property null.
 */
using System;
using JetBrains.Annotations;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    [Serializable]
    public class TimeRecorderException : Exception
    {
        public StatusResponseCloud StatusResponseCloud { get; set; }
        public TimeRecorderException()
        {
        }

        public TimeRecorderException(string message) : base(message)
        {
        }

        public TimeRecorderException(string message, [CanBeNull] Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// The message joins status and msg with one space, so "404" and "Not found" give "404 Not
        /// found". The same text goes into the status object, whose Status is fixed to "ERROR". A
        /// null or empty requestId falls back to the text form of Guid.Empty.
        /// </summary>
        public TimeRecorderException(string status, string msg, string requestId = null) : base(status + " " + msg)
        {
            StatusResponseCloud = new StatusResponseCloud
            {
                RequestId = string.IsNullOrEmpty(requestId) ? $"{Guid.Empty}" : requestId,
                Status = "ERROR",
                Message = status + " " + msg
            };
        }
    }
}
