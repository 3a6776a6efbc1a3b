namespace Keynotes.AI.Models;

/// <summary>A cloud keynote project as the proxy created it.</summary>
public sealed record CloudProjectInfo(int Id, string ProjectName);
