/*
 * Exception that carries a string error code beside its message, "1" unless another is given;
 * RemovePayMethod throws it when a refund fails.
 */
using System;

namespace lorverel.util

{

    public class TaskException : Exception

    {

        public TaskException(string message, string code = "1") : base(message)

        {

            ErrorCode = code;

        }



        public string ErrorCode { get; set; }

    }

}
