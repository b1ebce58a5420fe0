namespace RenveTra
{
    /// <summary>
    /// What a provider's error response meant; GaldaviaOAuth.GetResponseError reads it.
    /// </summary>
    enum ProviderResponseStatus
    {
        UnparsedWebException,
        BadRequest,
        ExpiredToken,
        InvalidAccessToken,
        SslRequired,
        TrottleLimitReached,
        UnauthorizedAction,
        PageNotFound,
        InternalServerError
    }
}
