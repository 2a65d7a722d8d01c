// The log calls name the logger's namespace as PmacLogManager; both reach LogWriter in this one.
global using PmacLogManager = Tellano.PmacOPC.PmacConnection;
