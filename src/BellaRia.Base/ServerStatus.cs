/*
 * Data-model enum of server health, from good to no internet.
 */
using Elements.Data;
using MessagePack;

namespace BellaRia.Base;

[DataModelType]
public enum ServerStatus
{
    Good,
    Slow,
    Down,
    NoInternet
}
