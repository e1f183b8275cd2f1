namespace AddinExcelMenu.MenuHandlers
{
    /// <summary>
    /// Keys of the warning texts the AI handlers show; the texts themselves come from the add-in's
    /// resource manager (Ctrl.RM).
    /// </summary>
    public static class WarningTextConstants
    {
        public const string NoFunctionsFoundMessage = nameof(NoFunctionsFoundMessage);
        public const string OperationDisabledSheetProtected = nameof(OperationDisabledSheetProtected);
    }
}
