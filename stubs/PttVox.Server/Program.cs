// Stand-in for the PttVox voice server: dotnet run --project stubs/PttVox.Server -- --urls https://localhost:5001
await PttVox.Server.VoiceServer.Create(args).RunAsync();
