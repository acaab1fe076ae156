using BrameTia.Plugin;

[assembly: MPECAssembly(Info = "EFSTA", State = 1)]
