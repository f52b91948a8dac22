/*
 * Callback carrying a connection URL plus the target address and port for an LNL poke.
 */
namespace BellaRia.Base;

public delegate void LNL_PokeRequestHandler(string connectionUrl, string targetAddress, int targetPort);
