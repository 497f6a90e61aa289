// Stand-in for the engine's licence check (Hi.Licenses): it always refuses.
namespace Hi.Licenses
{
    public enum AuthFeature
    {
        DevelopmentCall,
    }

    public static class License
    {
        /// <summary>No licence server is reached: never logged in.</summary>
        public static bool IsLoggedIn(AuthFeature feature) => false;
    }
}
