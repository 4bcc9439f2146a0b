namespace DRARITEC.WebService
{
    /// <summary>
    /// HTTP status codes set on HttpResponseStream.HttpCode.
    /// </summary>
    public static class HttpCode
    {
        public const int Forbidden = 403;
        public const int NotAcceptable = 406;
        public const int ServerError = 500;
    }
}
