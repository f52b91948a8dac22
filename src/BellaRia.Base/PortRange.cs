using System.Net;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

/// <summary>
///     A range of ports, keeping track of which ports in it are in use.
/// </summary>
public class PortRange
{
    /// <summary>
    ///     The inclusive maximum value of the range.
    /// </summary>
    [JsonPropertyName("max")]
    public int Max { get; }

    /// <summary>
    ///     The inclusive minimum value of the range.
    /// </summary>
    [JsonPropertyName("min")]
    public int Min { get; }

    #region Properties

    [JsonIgnore]
    public int Length => Math.Abs(Max - Min) + 1;

    [JsonIgnore]
    private IEnumerable<int> Range => Enumerable.Range(Min, Length);

    [JsonIgnore]
    public IEnumerable<int> AvailablePorts => Range.NotInHashSet(InUse);

    #endregion

    #region Fields

    private readonly HashSet<int> InUse = new();
    private readonly object _lock = new();

    public static readonly PortRange Any = new();

    #endregion

    #region Private Methods

    [JsonConstructor]
    public PortRange(int min = 0, int max = 0)
    {
        ValidatePort(min, nameof(min));
        ValidatePort(max, nameof(max));

        if (max < min)
        {
            throw new ArgumentException("Max cannot be less than Min", nameof(max));
        }

        if (min > max)
        {
            throw new ArgumentException("Min cannot be greater than Max", nameof(min));
        }

        Min = min;
        Max = max;
    }

    private PortRange()
    {
        Min = 0;
        Max = 0;
    }

    private void ValidatePort(int port, string name = "Port")
    {
        if (port < 0)
        {
            throw new ArgumentException("Port cannot be less than the minimum port value for .NET", name);
        }

        if (port > IPEndPoint.MaxPort)
        {
            throw new ArgumentException("Port cannot be greater than the maximum port value for .NET", name);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    ///     Checks to see if the specified port is contained in this port range.
    /// </summary>
    /// <param name="port">The port to check for.</param>
    /// <returns>True if the port is in the range, false otherwise.</returns>
    public bool Contains(int port)
    {
        return port >= Min && port <= Max;
    }

    public int UseNext()
    {
        lock (_lock)
        {
            if (AvailablePorts.FirstOrDefault() is { } port && port != 0)
            {
                Use(port);
                return port;
            }

            return 0;
        }
    }

    public int Next()
    {
        lock (_lock)
        {
            return AvailablePorts.FirstOrDefault();
        }
    }

    /// <summary>
    ///     Checks to see if the specified port is already in use.
    /// </summary>
    /// <param name="port">The port to check.</param>
    /// <returns>True if the port is in use, false otherwise.</returns>
    public bool IsInUse(int port)
    {
        lock (_lock)
        {
            return port != 0 && InUse.Contains(port);
        }
    }

    /// <summary>
    ///     Adds the specified port to the list of ports in use.
    /// </summary>
    /// <param name="port">The port to add.</param>
    public bool Use(int port)
    {
        lock (_lock)
        {
            return port == 0 || InUse.Add(port);
        }
    }

    /// <summary>
    ///     Removes the specified port from the list of ports in use.
    /// </summary>
    /// <param name="port">The port to free.</param>
    public bool Free(int port)
    {
        lock (_lock)
        {
            return port == 0 || InUse.Remove(port);
        }
    }

    public override string ToString()
    {
        return $"Port Range: {Min} to {Max} inclusive";
    }

    public static PortRange From(int minInclusive, int maxInclusive)
    {
        return new PortRange(minInclusive, maxInclusive);
    }

    public bool Try(Func<int, bool> startFunction)
    {
        lock (_lock)
        {
            foreach (var port in AvailablePorts)
            {
                if (startFunction(port))
                {
                    Use(port);
                    return true;
                }
            }    
        }

        return startFunction(0);
    }

    public async Task<bool> TryAsync(Func<int, Task<bool>> startFunction)
    {
        List<int> ports = [];
        lock (_lock)
        {
            ports.AddRange(AvailablePorts);
        }

        foreach (var port in ports) 
        {
            if (await startFunction(port))
            {
                lock (_lock)
                {
                    Use(port);
                }
                return true;
            }
        }

        return await startFunction(0);
    }
    #endregion
}
