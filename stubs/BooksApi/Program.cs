// A stand-in for the books API server: see BooksApiServer.
ObbeNex.Stubs.BooksApi.BooksApiServer.Build(args).Run();
