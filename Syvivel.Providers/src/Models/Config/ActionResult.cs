/*
 * The outcome of one step of an action, such as a deployment task's validation or deployment: a
 * message and whether it succeeded, optionally flagged as a warning that still counts as success.
 * ActionResult<T> also carries the step's result value.
 */
namespace Syvivel.Models.Config
{
    public class ActionResult
    {
        public ActionResult()
        {
        }

        public ActionResult(string message, bool isSuccess)
        {
            Message = message;
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; set; }

        /// <summary>
        /// A successful result that the user should still be told about.
        /// </summary>
        public bool IsWarning { get; set; }

        public string Message { get; set; }
    }

    public class ActionResult<T> : ActionResult
    {
        public ActionResult()
        {
        }

        public ActionResult(string message, bool isSuccess) : base(message, isSuccess)
        {
        }

        public T Result { get; set; }
    }
}
