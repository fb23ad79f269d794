/*
 * Stand-in for the maker's activation server: starts the refusing server of Server.cs on the
 * address given by --urls (or ASPNETCORE_URLS), e.g.
 * dotnet run --project stubs/ActivationServer -- --urls http://127.0.0.1:5790
 */
ActivationServer.Server.Create(args).Run();
