using System;
using BepInEx.Logging;

namespace Cyneno.ModulWorkshopOptimizer.Common;

/// <summary>
/// Runs an action so that an exception goes to the given handler, or is logged as an error when
/// there is none, instead of escaping.
/// </summary>
internal class ExceptionCatcher
{
    private readonly ManualLogSource _log;

    public ExceptionCatcher(ManualLogSource log)
    {
        _log = log;
    }

    public void Run(Action action, Action<Exception>? onException = null)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            if (onException != null)
                onException(e);
            else
                _log.LogError(e);
        }
    }
}
