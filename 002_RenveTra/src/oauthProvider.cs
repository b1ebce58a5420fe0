namespace RenveTra
{
    /// <summary>
    /// Where the picture comes from; SetOAuthParameters picks it from the provider option.
    /// </summary>
    enum oauthProvider
    {
        linkedin,
        google,
        salesforce,
        webcam
    }
}
