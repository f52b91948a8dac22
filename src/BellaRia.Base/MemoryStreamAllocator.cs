/*
 * Factory delegate that supplies a MemoryStream on each call.
 */
using System.IO;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.SignalR.Protocol;

namespace BellaRia.Base;

public delegate MemoryStream MemoryStreamAllocator();
