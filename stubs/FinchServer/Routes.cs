// Stand-in for the design server: the hook through which further route files of the stand-in
// join the program. A file adds its routes by implementing one of the partial methods below.
namespace FinchServer;

static partial class Routes
{
    /// <summary>Variant data, actions, libraries and plan generation jobs.</summary>
    static partial void MapVariants(WebApplication app);

    public static void MapAll(WebApplication app)
    {
        MapVariants(app);
    }
}
