/*
 * Callback signature that receives the CloudVariableProxy an event concerns.
 */
namespace BellaRia.Base;

public delegate void CloudVariableEventHandler(CloudVariableProxy proxy);
