// Replacement for the image service that MainPage queries: one picture a day for each market's language,
// a blank placeholder JPEG by orientation, with its ETag and URL-encoded credit and hotspot headers.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

public static class ImageService
{
    public static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.Create(args);
        app.MapGet("/BackgroundImageService/TodayImageService.svc/GetTodayImage", (HttpContext context, int dateOffset, string orientation, string mkt) =>
        {
            if (orientation != "480x800" && orientation != "800x480")
                return Results.NotFound();
            string language = mkt.Substring(0, 2);
            int day = -dateOffset;
            context.Response.Headers["Image-Info-Credit"] = Uri.EscapeDataString("Picture of " + language + ", " + day + " days ago (c) Placeholder");
            context.Response.Headers["Image-Info-Hotspot-1"] = Uri.EscapeDataString("First spot of " + language + " " + day);
            context.Response.Headers["Image-Info-Hotspot-2"] = Uri.EscapeDataString("Second spot of " + language + " " + day);
            return Results.Bytes(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, orientation + ".jpg")), "image/jpeg", entityTag: new EntityTagHeaderValue("\"" + day + "-" + language + "\""), enableRangeProcessing: true);
        });
        return app;
    }

    public static void Main(string[] args)
    {
        Build(args).Run();
    }
}
