namespace Ixrodor {
    /// <summary>
    /// A type of condition for a string matcher.
    /// </summary>
    internal enum MatchType { 
        /// <summary>
        /// Check if matched text contains request.
        /// </summary>
        Contains = 0,
        /// <summary>
        /// Check if matched text starts with request.
        /// </summary>
        Starts = 1,
        /// <summary>
        /// Check if matched text ends with request.
        /// </summary>
        Ends = 2,
        /// <summary>
        /// Check if requeest and matched text are the same.
        /// </summary>
        Equals = 3,
        /// <summary>
        /// Treat request as a wildcard pattern to match text with.
        /// </summary>
        Wildcard = 4,
        /// <summary>
        /// Treat request as a regular expression to match text with.
        /// </summary>
        RegularExp = 5, }}
