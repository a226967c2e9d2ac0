// Starts the stand-in for the upload server: dotnet run --project stubs/UploadServer -- --urls http://127.0.0.1:5080
UploadServer.Start(args).WaitForShutdown();
