namespace DalvaFen.Core.Client;

/// <summary>What the planner decides to do with one file.</summary>
public enum PlanAction
{
    /// <summary>
    /// Keep is the zero value, so an action left unset reads as Keep.
    /// </summary>
    Keep,
    Add,
    Replace,
}
