/*
 * Cloud variables (Cloud.Variables): variables and their definitions over REST, read and written
 * one by one, by owner or in batches, and the live proxies that Update keeps fresh and written.
 * A variable lives at {users|groups}/{ownerId}/vars/{path}; the path is the definition owner's id,
 * a dot and the definition's subpath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class CloudVariableManager : BellaRiaModule
{
	/// <summary>
	/// How old a proxy's value may get before Update reads it again.
	/// </summary>
	public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMinutes(1);

	internal VariableReadBatchQuery ReadQuery { get; }
	internal VariableWriteBatchQuery WriteQuery { get; }

	private readonly Dictionary<(string ownerId, string path), CloudVariableProxy> _proxies = new();

	public CloudVariableManager(BellaRiaInterface cloud) : base(cloud)
	{
		ReadQuery = new VariableReadBatchQuery(this);
		WriteQuery = new VariableWriteBatchQuery(this);
	}

	private string OwnerPath(string ownerId) => $"{Cloud.GetOwnerPath(ownerId)}/{ownerId}";

	public Task<CloudResult<CloudVariable>> Get(string ownerId, string path)
	{
		return Api.GET<CloudVariable>($"{OwnerPath(ownerId)}/vars/{Uri.EscapeDataString(path)}");
	}

	public Task<CloudResult<List<CloudVariable>>> GetAllByOwner(string ownerId)
	{
		return Api.GET<List<CloudVariable>>($"{OwnerPath(ownerId)}/vars");
	}

	public Task<CloudResult<CloudVariable>> Upsert(CloudVariable variable)
	{
		return Api.PUT<CloudVariable>($"{OwnerPath(variable.VariableOwnerId)}/vars/{Uri.EscapeDataString(variable.Path)}", variable);
	}

	public Task<CloudResult<List<CloudVariableDefinition>>> ListDefinitions(string ownerId)
	{
		return Api.GET<List<CloudVariableDefinition>>($"{OwnerPath(ownerId)}/vardefs");
	}

	public Task<CloudResult<CloudVariableDefinition>> UpsertDefinition(CloudVariableDefinition definition)
	{
		return Api.PUT<CloudVariableDefinition>($"{OwnerPath(definition.DefinitionOwnerId)}/vardefs/{Uri.EscapeDataString(definition.Subpath)}", definition);
	}

	/// <summary>
	/// Reads up to VariableReadRequest.MAX_BATCH_SIZE variables; a variable the caller may not read
	/// or that has no definition gets no result.
	/// </summary>
	public Task<CloudResult<List<VariableReadResult<CloudVariable, CloudVariableDefinition>>>> ReadBatch(List<VariableReadRequest> requests)
	{
		return Api.POST<List<VariableReadResult<CloudVariable, CloudVariableDefinition>>>("vars/read", requests);
	}

	/// <summary>
	/// Writes the variables and answers with those stored; a refused write is left out.
	/// </summary>
	public Task<CloudResult<List<CloudVariable>>> WriteBatch(List<CloudVariable> variables)
	{
		return Api.POST<List<CloudVariable>>("vars/write", variables);
	}

	/// <summary>
	/// The live proxy of a variable: one per owner and path, read at once and kept until its last
	/// handler unregisters or the modules are reset.
	/// </summary>
	public CloudVariableProxy RequestProxy(string ownerId, string path)
	{
		lock (_proxies)
		{
			if (!_proxies.TryGetValue((ownerId, path), out var proxy))
			{
				proxy = new CloudVariableProxy(this, ownerId, path);
				_proxies.Add(proxy.Identity, proxy);
				proxy.Update(TimeSpan.Zero);
			}
			return proxy;
		}
	}

	internal void Release(CloudVariableProxy proxy)
	{
		lock (_proxies)
		{
			if (_proxies.TryGetValue(proxy.Identity, out var kept) && kept == proxy)
				_proxies.Remove(proxy.Identity);
		}
	}

	/// <summary>
	/// Writes the proxies changed locally through the write batch and reads again those whose value
	/// is older than RefreshInterval.
	/// </summary>
	public void Update()
	{
		List<CloudVariableProxy> proxies;
		lock (_proxies)
			proxies = _proxies.Values.ToList();
		foreach (var proxy in proxies)
			proxy.Update(RefreshInterval);
	}

	internal void Reset()
	{
		lock (_proxies)
		{
			foreach (var proxy in _proxies.Values)
				proxy.Unregistered();
			_proxies.Clear();
		}
	}
}
