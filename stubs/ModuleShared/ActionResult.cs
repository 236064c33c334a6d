// Stand-in for the AMP host's shared library (ModuleShared): action results.
namespace ModuleShared
{
    public class ActionResult
    {
        public virtual bool Status { get; set; }
        public string Reason { get; set; }
        public string Url { get; set; }

        public static ActionResult Success => new ActionResult { Status = true };
        public static ActionResult Failure => new ActionResult();

        public static ActionResult FailureReason(string reason, string url = null) => new ActionResult { Reason = reason, Url = url };
        public static ActionResult FromBool(bool result) => new ActionResult { Status = result };
    }

    public class ActionResult<T> : ActionResult
    {
        public T Result { get; set; }

        public static new ActionResult<T> Success(T result) => new ActionResult<T> { Status = true, Result = result };
        public static ActionResult<T> FailureReason(string reason, T result) => new ActionResult<T> { Reason = reason, Result = result };
    }
}
