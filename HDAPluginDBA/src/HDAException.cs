using System;


namespace HDAPluginDBA
{

    /// <summary>
    /// An exception thrown when an OPC server returns an error.
    /// </summary>
    public class HDAException : System.Exception
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="HDAException"/> class.
        /// </summary>
        public HDAException(
            int rtc,
            string msg)
            : base(msg)
        {
            this.opcError = rtc;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HDAException"/> class.
        /// </summary>
        public HDAException(
            int rtc,
            Exception ex)
            : base(ex.Message, ex)
        {
            this.opcError = rtc;
        }

        /// <summary>
        /// The code returned by the server.
        /// </summary>
        public Int32 OpcError
        {
            get { return opcError;  }
        }

        // private fields.
        private Int32 opcError;
    }
}
