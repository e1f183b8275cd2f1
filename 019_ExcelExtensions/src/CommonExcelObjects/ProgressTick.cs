namespace CommonExcelObjects
{
    /// <summary>Told of each item done in a long run (a pivot table refreshed: its name and position).</summary>
    public delegate void ProgressTick(string name, int index);
}
