/*
 * Callback raised with a flag telling whether sessions were added or removed.
 */
namespace BellaRia.Base;

public delegate void SessionsChangedHandler(bool sessionsAddedOrRemoved);
