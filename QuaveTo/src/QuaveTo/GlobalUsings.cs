// The plug-in names the connection library's namespace as PmacConnection and its logger's as
// PmacLogManager; both reach Tellano.PmacOPC.PmacConnection.
global using PmacConnection = Tellano.PmacOPC.PmacConnection;
global using PmacLogManager = Tellano.PmacOPC.PmacConnection;
