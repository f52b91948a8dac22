/*
 * A live handle on one cloud variable (owner and path). It reads the value through the manager's
 * read batch and keeps it as text with its definition and state, parses it with
 * CloudVariableHelper, tells its handlers of every change (from the cloud or local), and writes a
 * local change back through the write batch on the manager's Update, or at once with
 * ForceWriteToCloud. While a local change is not written, a read does not overwrite it.
 */
using System;
using System.Threading.Tasks;
using Elements.Core;

namespace BellaRia.Base;

public class CloudVariableProxy
{
	private readonly CloudVariableManager _manager;
	private readonly object _lock = new object();
	private CloudVariableEventHandler _handlers;
	private CloudVariableDefinition _definition;
	private string _value;
	// Counts local changes, so a write that ends after a newer change leaves that change pending.
	private int _changes;
	// A read or a batched write is under way.
	private bool _busy;
	private DateTime _lastRead;

	public (string ownerId, string path) Identity { get; }

	public VarState State { get; private set; }

	internal CloudVariableProxy(CloudVariableManager manager, string ownerId, string path)
	{
		_manager = manager;
		Identity = (ownerId, path);
	}

	public void Register(CloudVariableEventHandler handler)
	{
		lock (_lock)
			_handlers += handler;
	}

	/// <summary>
	/// When the last handler leaves, the proxy is unregistered and the manager forgets it.
	/// </summary>
	public void Unregister(CloudVariableEventHandler handler)
	{
		lock (_lock)
		{
			_handlers -= handler;
			if (_handlers != null)
				return;
			State = VarState.Unregistered;
		}
		_manager.Release(this);
	}

	internal void Unregistered()
	{
		lock (_lock)
			State = VarState.Unregistered;
	}

	/// <summary>
	/// The value parsed as the definition's type (or, without a definition, as T) and converted to
	/// T; default when there is no value or it does not convert.
	/// </summary>
	public T ReadValue<T>()
	{
		string value, type;
		lock (_lock)
		{
			value = _value;
			type = _definition?.VariableType;
		}
		if (value == null)
			return default;
		return CloudVariableHelper.ParseValue<T>(value, type, out var result) ? result : default;
	}

	/// <summary>
	/// Sets the value locally (null clears it); false when it does not fit the definition's type.
	/// </summary>
	public bool SetValue<T>(T value)
	{
		string text = null;
		if (value != null && !CloudVariableHelper.TryConvertTo(value, out text))
			return false;
		lock (_lock)
		{
			if (text != null && _definition != null && !CloudVariableHelper.IsValidValue(_definition.VariableType, text))
				return false;
			if (text == _value)
				return true;
			_value = text;
			_changes++;
			State = VarState.ChangedLocally;
		}
		Notify();
		return true;
	}

	public async Task ForceWriteToCloud()
	{
		var variable = Snapshot(out var changes);
		var result = await _manager.Upsert(variable).ConfigureAwait(false);
		if (!result.IsOK)
			UniLog.Warning($"Could not write {variable}: {result.Content}");
		Written(result.IsOK, changes);
	}

	internal void Update(TimeSpan refreshInterval)
	{
		lock (_lock)
		{
			if (_busy || State == VarState.Unregistered)
				return;
			if (State == VarState.ChangedLocally)
			{
				_busy = true;
				Task.Run(WriteBatched);
			}
			else if (DateTime.UtcNow - _lastRead >= refreshInterval)
			{
				_busy = true;
				Task.Run(Read);
			}
		}
	}

	private CloudVariable Snapshot(out int changes)
	{
		lock (_lock)
		{
			changes = _changes;
			return new CloudVariable { VariableOwnerId = Identity.ownerId, Path = Identity.path, Value = _value };
		}
	}

	private async Task WriteBatched()
	{
		var variable = Snapshot(out var changes);
		CloudVariable written = null;
		try
		{
			written = await _manager.WriteQuery.Request(variable).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			UniLog.Warning($"Exception writing {variable}:\n{e}");
		}
		lock (_lock)
			_busy = false;
		Written(written != null, changes);
	}

	private void Written(bool stored, int changes)
	{
		lock (_lock)
		{
			if (State == VarState.Unregistered || changes != _changes)
				return;
			// A refused value stays until the next read brings back the cloud's.
			State = stored ? VarState.WrittenToCloud : VarState.Invalid;
		}
	}

	private async Task Read()
	{
		VariableReadResult<CloudVariable, CloudVariableDefinition> result = null;
		try
		{
			result = await _manager.ReadQuery.Request(new VariableReadRequest { OwnerId = Identity.ownerId, Path = Identity.path }).ConfigureAwait(false);
		}
		catch (Exception e)
		{
			UniLog.Warning($"Exception reading cloud variable {Identity.ownerId}:{Identity.path}:\n{e}");
		}

		bool changed = false;
		lock (_lock)
		{
			_busy = false;
			_lastRead = DateTime.UtcNow;
			if (result == null)
			{
				// Not readable or not defined; a value read before stays.
				if (State == VarState.UNKNOWN)
					State = VarState.Invalid;
				return;
			}
			_definition = result.Definition;
			if (State != VarState.ChangedLocally && State != VarState.Unregistered)
			{
				changed = _value != result.Variable.Value;
				_value = result.Variable.Value;
			}
		}

		// Handlers hear of the value before the state tells that it was read.
		if (changed)
			Notify();
		lock (_lock)
		{
			if (State != VarState.ChangedLocally && State != VarState.Unregistered)
				State = VarState.ReadFromTheCloud;
		}
	}

	private void Notify()
	{
		CloudVariableEventHandler handlers;
		lock (_lock)
			handlers = _handlers;
		if (handlers == null)
			return;
		foreach (CloudVariableEventHandler handler in handlers.GetInvocationList())
		{
			try
			{
				handler(this);
			}
			catch (Exception e)
			{
				UniLog.Error($"Exception in a cloud variable handler:\n{e}");
			}
		}
	}
}
