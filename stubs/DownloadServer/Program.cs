// Замінник сервера завантажень лаунчера (launcher-downloads.example) для цієї машини:
// роздає файли теки з першого аргументу за їхніми відносними шляхами, з Range (206).
// Manifest не вигадує — віддає manifest.json, що лежить у теці.
// Запуск: dotnet run --project stubs/DownloadServer -- <тека> --urls http://127.0.0.1:5080
using Microsoft.Extensions.FileProviders;

namespace DownloadServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.Create(args[1..]);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[0])),
            ServeUnknownFileTypes = true,
        });
        return app;
    }
}
