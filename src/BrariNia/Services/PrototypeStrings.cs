/*
 * Fixed strings: the video settlement API route and a client product name.
 */
namespace BrariNia.Services;

internal static class PrototypeStrings
{
    internal static string VideoSettlementRoute() => "/api/client/video/settle";

    internal static string ClientProduct() => "client";
}
