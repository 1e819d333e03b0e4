// Stand-in for a sign-in service: a request's X-User header (a GUID) becomes a signed-in user with that
// "sub" claim; a request without it has no user.
using System.Security.Claims;

public static class HeaderSignIn
{
    public static IApplicationBuilder UseHeaderSignIn(this IApplicationBuilder app) => app.Use((context, next) =>
    {
        if (context.Request.Headers.TryGetValue("X-User", out var sub))
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", sub.ToString())], "X-User"));
        return next(context);
    });
}
