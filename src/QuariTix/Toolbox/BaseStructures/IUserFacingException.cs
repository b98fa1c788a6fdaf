namespace QuariTix.Toolbox.BaseStructures;

/// <summary>
/// Marks an exception whose message is meant for the user, so callers let it through unwrapped.
/// </summary>
public interface IUserFacingException
{
}
