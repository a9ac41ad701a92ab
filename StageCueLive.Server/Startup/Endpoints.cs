using System.Text.Json;
using Microsoft.Net.Http.Headers;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.Services.Licensing;
using StageCueLive.Server.Services.Security;

namespace StageCueLive.Server.Startup
{
    public static class Endpoints
    {
        public static void MapStageCueLiveEndpoints(this WebApplication app)
        {
            // The LAN certificate's public part, for a device to install.
            app.MapGet("/cert", (LanConnectionInfo lanInfo) =>
            {
                if (lanInfo.Certificate is null)
                {
                    // The certificate is null when none was made at startup, so a 404 says where
                    // to look rather than failing on export.
                    return Results.NotFound("No LAN certificate is available - check the server's startup log.");
                }

                var cerBytes = SelfSignedCertificateProvider.ExportPublicCertificate(lanInfo.Certificate);
                // Only the public part is exported, as a .cer download a device can install as a
                // CA certificate.
                return Results.File(cerBytes, "application/x-x509-ca-cert", "stagecuelive.cer");
            });

            app.MapPost("/api/stems", async (HttpContext context, string name, StemLibrary stems, LicenseService license) =>
            {
                // Both upload endpoints require this custom header; a plain form post from another
                // page cannot set it without a preflight.
                if (context.Request.Headers["X-SCL-Upload"] != "1")
                {
                    return Results.BadRequest("Missing upload header.");
                }

                if (!license.CanEdit)
                {
                    // Import adds to the song list, which only an editing license may do.
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                // Lifted per request for THIS endpoint only.
                if (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } bodySizeFeature)
                {
                    bodySizeFeature.MaxRequestBodySize = 4L * 1024 * 1024 * 1024;   // 4 GB
                }

                try
                {
                    // The cancellation token stops the save when the client drops the upload
                    // partway.
                    var (id, info) = await stems.SaveUploadAsync(name, context.Request.Body, context.RequestAborted);
                    return Results.Ok(new { fileId = id, channels = info.Channels, sampleRate = info.SampleRate, lengthSeconds = info.LengthSeconds });
                }
                catch (InvalidDataException ex)
                {
                    // An unsupported or unreadable file is a request problem, not a fault.
                    return Results.BadRequest(ex.Message);
                }
            });

            // A backup is fetched as an ordinary download by the token it was made with.
            app.MapGet("/api/backup/download/{token:guid}", (Guid token, BackupService backup) =>
            {
                // A token that is unknown, expired or already used all answer the same 404.
                if (backup.OpenDownload(token) is not (var stream, var fileName))
                {
                    return Results.NotFound("This backup was already downloaded or has expired. Make a new one in Settings.");
                }

                return Results.File(stream, "application/zip", fileName);
            });

            // A backup to restore is uploaded here; the answer is the token that names it.
            app.MapPost("/api/backup/upload", async (HttpContext context, BackupService backup, LicenseService license) =>
            {
                if (context.Request.Headers["X-SCL-Upload"] != "1")
                {
                    return Results.BadRequest("Missing upload header.");
                }

                if (!license.CanEdit)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                // See the stem upload above for why this lifts per request rather than per server.
                if (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } bodySizeFeature)
                {
                    // Null removes the size limit entirely for this request, since a backup
                    // carries every stem.
                    bodySizeFeature.MaxRequestBodySize = null;
                }

                var token = await backup.ReceiveUploadAsync(context.Request.Body, context.RequestAborted);
                return Results.Ok(new { token });
            });
        }

        /// <summary>
        /// The static-file mounts the web shell needs: the song PDFs under /songs and the web root.
        /// </summary>
        public static void UseStageCueLiveStaticFiles(this WebApplication app)
        {
            // ES modules (.mjs) must be served as JavaScript.
            var contentTypeProvider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
            // Shared by both static mounts below, so the same mapping applies to /songs and the
            // web root.
            contentTypeProvider.Mappings[".mjs"] = "text/javascript";

            // ----------------------------------------------------------------------------------
            // Song PDFs, mounted from the song library's own folder.
            // ----------------------------------------------------------------------------------
            var songPdfStorage = app.Services.GetRequiredService<ISongPdfStorage>();

            // Registered ahead of the web root so /songs is served from the song library's folder,
            // not from the web root.
            app.UseStaticFiles(new Microsoft.AspNetCore.Builder.StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(songPdfStorage.SongsDirectory),
                RequestPath = "/songs",
                ContentTypeProvider = contentTypeProvider,
                // A PDF may be cached for 24 h.
                OnPrepareResponse = ctx =>
                {
                    if (ctx.File.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Context.Response.Headers[HeaderNames.CacheControl] = "public,max-age=86400";
                    }
                }
            });

            // ----------------------------------------------------------------------------------
            // The web root, with the same content types and PDF caching.
            // ----------------------------------------------------------------------------------
            app.UseStaticFiles(new Microsoft.AspNetCore.Builder.StaticFileOptions
            {
                ContentTypeProvider = contentTypeProvider,
                OnPrepareResponse = ctx =>
                {
                    if (ctx.File.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Context.Response.Headers[HeaderNames.CacheControl] = "public,max-age=86400";
                    }
                }
            });
        }
    }
}
