using System.Diagnostics;

namespace CopyMoveTool.Services;

/// <summary>
/// Permet de mettre en pause et de reprendre le processus robocopy en cours a la volée, sans
/// avorter la copie : robocopy est suspendu via NtSuspendProcess (même mécanisme que le
/// gestionnaire des tâches) puis repris via NtResumeProcess.
/// </summary>
public class PauseController
{
    /// <summary>
    /// One lock covers both the pause flag and the process, so a pause can't slip between attaching
    /// the process and checking the flag.
    /// </summary>
    private readonly object _gate = new();
    private Process? _process;
    private bool _isPaused;

    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr processHandle);

    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr processHandle);

    public bool IsPaused
    {
        get { lock (_gate) return _isPaused; }
    }

    public void AttachProcess(Process process)
    {
        lock (_gate)
        {
            _process = process;

            // Si on a demandé la pause juste avant que le processus ne soit prêt,
            // on suspend celui-ci dès son démarrage.
            if (_isPaused)
                SuspendCore(process);
        }
    }

    /// <summary>
    /// Only clears the slot if it still holds this process, so a late detach can't drop a newer
    /// process.
    /// </summary>
    public void DetachProcess(Process process)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_process, process))
                _process = null;
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            _isPaused = true;
            // The flag is set even when no process is attached, so AttachProcess can suspend the
            // next one as soon as it starts.
            if (_process is { HasExited: false } p)
                SuspendCore(p);
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            _isPaused = false;
            if (_process is { HasExited: false } p)
                ResumeCore(p);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _isPaused = false;
            _process = null;
        }
    }

    private static void SuspendCore(Process p)
    {
        // The NT status return value is ignored; a failed suspend leaves the process running while
        // IsPaused reports true.
        try { NtSuspendProcess(p.Handle); }
        catch { /* déjà sorti / droits insuffisants : on ignore */ }
    }

    private static void ResumeCore(Process p)
    {
        try { NtResumeProcess(p.Handle); }
        catch { /* déjà sorti / droits insuffisants : on ignore */ }
    }
}
