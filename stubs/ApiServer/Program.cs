// Stand-in for the accelerator service's API: start it with
// dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
ApiServer.Server.Build(args).Run();
