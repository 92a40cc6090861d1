namespace ATAS.Indicators.Technical
{
    // Endpoint de licencia de este build (Base64): el stand-in stubs/GexServer en esta máquina
    internal static class BuildConfig
    {
        public const string Str = "aHR0cDovL2xvY2FsaG9zdDo1MDU3L3YxL2xpY2Vuc2U=";
    }
}
