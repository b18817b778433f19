// Stand-in for the shop's web server (the .aspx pages under App.pUrl): run it with
// `dotnet run --project stubs/ShopServer [-- --urls http://127.0.0.1:5080 --data shop.json]`.
ShopServer.ShopHost.Build(args, out _).Run();
