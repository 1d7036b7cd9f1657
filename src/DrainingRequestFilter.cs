using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Threading;

/// <summary>
/// Blocks requests while server is draining
/// </summary>
public class DrainingRequestFilter : IActionFilter
{
    /// <summary>
    /// The count and flag are static, so they are shared by every filter instance and every
    /// controller that uses this filter.
    /// </summary>
    private static volatile int activeRequests = 0;
    private static volatile bool draining = false;

    /// <summary>
    /// Returns the number of requests currently being handled
    /// </summary>
    public static int ActiveRequestCount => activeRequests;

    /// <summary>
    /// Prevent new incoming requests
    /// </summary>
    public static void StartDraining()
    {
        draining = true;
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
        // Runs only for actions that executed, so rejected requests never change the count.
        Interlocked.Decrement(ref activeRequests);
    }

    public void OnActionExecuting(ActionExecutingContext context)
    {
        if (draining)
        {
            // Setting a result here stops the action from running, and the count is not
            // incremented for it.
            context.Result = new StatusCodeResult(StatusCodes.Status503ServiceUnavailable);
            return;
        }
        Interlocked.Increment(ref activeRequests);
    }
}
