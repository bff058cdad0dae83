namespace Core
{
    /// <summary>
    /// 群益 API 返回碼(對照 LibraryCapital 的返回碼表)
    /// </summary>
    public enum ReturnCodeEnumeration
    {
        /// <summary>
        /// Only these return codes are named. Any other code cast to this enum stays a bare number.
        /// </summary>
        SK_SUCCESS = 0,
        SK_WARNING_LOGIN_ALREADY = 2003,
        SK_WARNING_CERT_VERIFIED_ALREADY = 2005,
        SK_FAIL = 9999
    }
}
