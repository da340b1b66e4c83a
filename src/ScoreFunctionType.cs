namespace SL
{
    // The names are also the folders that each search writes its output to
    enum ScoreFunctionType
    {
        /// <summary>
        /// Renaming a member moves its output folder, which the tests look up by these names.
        /// </summary>
        AIC,
        BIC,
        PC,
        Manual
    }
}
