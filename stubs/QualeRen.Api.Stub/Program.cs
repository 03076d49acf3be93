// Stand-in for the QualeRen API (ApiClient.Origin), which cannot be reached from this machine.
// A small in-memory server written from the client's calls: accounts, sessions, posts, catalog,
// social graph, devices, DM key and ciphertext store, notifications, tracking state, learning
// records and system messages. Nothing is persisted; mail (verification codes) goes to
// StubStore.Outbox and is printed on the console. Start: dotnet run --project stubs/QualeRen.Api.Stub -- --urls http://127.0.0.1:5080
using QualeRen.Api.Stub;

var app = StubApi.Create(args, new StubStore());
app.Run();
