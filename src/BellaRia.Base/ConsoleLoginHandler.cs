/*
 * Async login callback taking a totpCode and returning a CloudResult subtype.
 */
using System.Threading.Tasks;

namespace BellaRia.Base;

public delegate Task<T> ConsoleLoginHandler<T>(string totpCode) where T : CloudResult;
