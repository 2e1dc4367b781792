namespace BRIVIREN.PowerPoint;

/// <summary>
/// A "repairable" entity is one which can be checked for problems
/// and "repaired" in simpler cases.
/// </summary>
public interface IRepairable
{
    /// <summary>
    /// Repair the entity if repairs can be attempted without losing information.
    /// </summary>
    void Repair();

    /// <summary>
    /// Like Repair, but also attempts repairs in harder cases.
    /// </summary>
    void Salvage();
}
