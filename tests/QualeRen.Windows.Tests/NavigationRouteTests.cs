/*
 * Checks how NavigationService.ParseRoute splits a route into a lowercased path and an optional
 * in-app return route taken from its query.
 */
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class NavigationRouteTests
{
    /// <summary>
    /// Encoded return values are decoded; values starting with // or a scheme give null, and an
    /// empty route maps to /.
    /// </summary>
    [Theory]
    [InlineData("/login?return=/settings", "/login", "/settings")]
    [InlineData("/Settings/Security/", "/settings/security", null)]
    [InlineData("/login?x=1&return=%2Fsettings%2Fdevices", "/login", "/settings/devices")]
    [InlineData("/login?return=//evil.example", "/login", null)]
    [InlineData("/login?return=https://evil.example", "/login", null)]
    [InlineData("", "/", null)]
    public void RoutesSplitIntoPathAndAnAppReturnTarget(string route, string path, string? returnRoute)
        => Assert.Equal((path, returnRoute), NavigationService.ParseRoute(route));
}
