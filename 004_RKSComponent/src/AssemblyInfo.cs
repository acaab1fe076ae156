using BrameTia.Plugin;

[assembly: MPECAssembly(Info = "RKS", State = 1)]
