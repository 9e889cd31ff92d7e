namespace WeedGame.Casino
{
    /// <summary>A poker move as PokerTable.Act takes it (its ActFold..ActAllIn constants).</summary>
    public enum PokerAct : byte
    {
        Fold = 0,
        CheckCall = 1,
        Raise = 2,
        AllIn = 3
    }
}
