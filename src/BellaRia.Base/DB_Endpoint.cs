/*
 * Data-model enum choosing the database endpoint: default or video.
 */
using Elements.Data;

namespace BellaRia.Base;

[DataModelType]
public enum DB_Endpoint
{
    Default,
    Video
}
