namespace Evmeno.Desktop.Core;

/// <summary>
/// The instance's modes, kept in modes.json in the state folder.
///
/// The clock defaults to TrustedClock.
/// </summary>
public sealed class ModeService
{
    private readonly string _file;
    private readonly Func<DateTimeOffset> _now;

    public ModeService(string stateDir, Func<DateTimeOffset>? now = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        _file = Path.Combine(stateDir, "modes.json");
        _now = now ?? TrustedClock.Now;
    }

    public ModeState Read()
    {
        try
        {
            // Only IO and access failures are caught here. Whatever ModeFile.Parse throws reaches
            // the caller.
            return File.Exists(_file)
                ? ModeFile.Parse(File.ReadAllText(_file))
                : ModeState.Empty;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read counts as no modes.
            return ModeState.Empty;
        }
    }

    public ActiveMode Active() => ModeResolver.Resolve(Read(), _now());

    public long NowMs => _now().ToUnixTimeMilliseconds();

    /// <summary>
    /// Each change re-reads the file and stamps the clock at that moment, so it works on the
    /// current state on disk.
    /// </summary>
    public ModeChange Save(ModeDef draft, CommitmentInput? commitment)
        => Persist(ModeRules.Save(Read(), draft, commitment, NowMs));

    public ModeChange Delete(string id) => Persist(ModeRules.Delete(Read(), id, NowMs));

    public ModeChange Start(string id, int minutes, bool mandatory)
        => Persist(ModeRules.Start(Read(), id, minutes, mandatory, NowMs));

    public ModeChange Stop(bool passwordVerified)
        => Persist(ModeRules.Stop(Read(), NowMs, passwordVerified));

    // A refused change carries no state, so the file is left alone.
    private ModeChange Persist(ModeChange change)
    {
        ModeState? state = change.State;
        if (state is null)
        {
            return change;
        }
        try
        {
            // The folder is created on first write, so a fresh state folder needs no setup.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, ModeFile.Format(state));
            return change;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the change cannot be written the change does not take
            // effect, so the caller is told it was refused.
            return ModeChange.No(ModeRefusal.StoreError);
        }
    }
}
