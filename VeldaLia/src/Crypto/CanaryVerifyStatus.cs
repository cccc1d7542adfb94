namespace VeldaLia.Crypto
{
    /// <summary>
    /// Status of a canary check.
    /// </summary>
    public enum CanaryVerifyStatus
    {
        /// <summary>
        /// Missing is the first member, so it is the default value of this enum.
        /// </summary>
        Missing,
        Valid,
        Stale,
        InvalidSignature,
        NotPublished
    }
}
