// Starts the stand-in for the SelviRel web service; see Service.cs.
SelviRelService.Service.Build(args).Run();
