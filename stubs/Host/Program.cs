// Stand-in do telefone (aparelho Android + plataforma MAUI), para rodar e testar o app aqui:
// dotnet run --project stubs/Host -- <pastaDeDados>   e comandos pela entrada padrão, um por linha (help).
using RalmeLia.Host;

var data = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ralmelia-phone");
using var host = new PhoneHost(Console.Out);
host.Start(data);
host.Emit("pronto: digite help para os comandos");
while (!host.Quit && Console.ReadLine() is { } line)
{
    if (line.Trim() is "" || line.TrimStart().StartsWith('#')) continue;
    if (Console.IsInputRedirected) host.Emit("> " + line.Trim());
    host.Run(line);
}
