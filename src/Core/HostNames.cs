using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace PacketHound.Core;

/// <summary>Turns an address into its name, first from this PC's DNS cache and otherwise by
/// a reverse lookup.</summary>
public static class HostNames
{
    /// <summary>
    /// A name stays cached until the whole cache is cleared. An address with no name is cached as
    /// null and retried once RetryUnnamedAfter has passed.
    /// </summary>
    static readonly ConcurrentDictionary<string, (string? Name, DateTime When)> Cache = new();

    /// <summary>How long to go before an address that had no name is looked up again.</summary>
    static readonly TimeSpan RetryUnnamedAfter = TimeSpan.FromMinutes(5);

    static readonly ConcurrentDictionary<string, Task<string?>> Running = new();

    const int MaxCached = 5000;

    /// <summary>The name for an address, <c>null</c> if it has none. The DNS cache is read
    /// first; failing that, a reverse lookup is used only if its name resolves back to this
    /// address. Calls for the same address while a lookup runs share that lookup.</summary>
    public static Task<string?> LookupAsync(string address)
    {
        if (Cache.TryGetValue(address, out var hit)
            && (hit.Name != null || DateTime.UtcNow - hit.When < RetryUnnamedAfter))
            return Task.FromResult(hit.Name);

        if (!IPAddress.TryParse(address, out var ip)) return Task.FromResult<string?>(null);

        // Callers for the same address get the same running task, so only one lookup per address
        // is in flight.
        var task = Running.GetOrAdd(address, _ => ResolveAsync(address, ip));
        // The lookup may have finished before GetOrAdd stored it, after its own finally had
        // already found nothing to remove. This pair form removes the entry only while it is still
        // this exact task, so a newer lookup is never dropped.
        if (task.IsCompleted) Running.TryRemove(new KeyValuePair<string, Task<string?>>(address, task));
        return task;
    }

    static async Task<string?> ResolveAsync(string address, IPAddress ip)
    {
        try
        {
            string? name = await Task.Run(() => FromDnsCache(address));

            if (name == null)
            {
                try
                {
                    var pending = Dns.GetHostEntryAsync(ip);
                    // Waits at most 3 seconds. A slower or failed lookup counts as no name, and
                    // that null is then cached for five minutes.
                    if (await Task.WhenAny(pending, Task.Delay(3000)) == pending
                        && pending.IsCompletedSuccessfully)
                    {
                        var entry = pending.Result;
                        // The name is kept only if it resolves back to this same address. A name
                        // that doesn't point back is dropped.
                        if (IsUsefulName(entry.HostName) && entry.HostName != address
                            && entry.AddressList.Any(a => a.Equals(ip)))
                            name = entry.HostName;
                    }
                }
                catch { /* nothing to add */ }
            }

            // A simple bound: at 5000 entries the whole cache is emptied rather than evicting one
            // entry.
            if (Cache.Count >= MaxCached) Cache.Clear();
            Cache[address] = (name, DateTime.UtcNow);
            return name;
        }
        finally
        {
            // Runs on failure too, so the next call starts a fresh lookup instead of getting a
            // dead task.
            Running.TryRemove(address, out _);
        }
    }

    /// <summary>A name this computer learned somewhere, faster than asking anything;
    /// <c>null</c> when there is none there to be found.</summary>
    static string? FromDnsCache(string address)
    {
        try
        {
            // Single quotes are stripped so the address can't end the WQL string early. Types 1
            // and 28 are the DNS A and AAAA record types.
            using var search = new System.Management.ManagementObjectSearcher(
                @"root\StandardCimv2",
                "SELECT Entry, Type, Data FROM MSFT_DNSClientCache WHERE Data = '"
                + address.Replace("'", "") + "' AND (Type = 1 OR Type = 28)");

            // Several names can share one address; the shortest is usually the one a person
            // would have typed rather than a long service-supplied one.
            using var results = search.Get();
            // Each ManagementObject is disposed as soon as its Entry has been read.
            return results.Cast<System.Management.ManagementObject>()
                .Select(o => { using (o) return o["Entry"] as string; })
                .Where(IsUsefulName)
                .OrderBy(e => e!.Length)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Rejects names that are themselves addresses, and reverse-lookup names under .arpa, with or
    /// without a trailing dot.
    /// </summary>
    static bool IsUsefulName(string? name)
        => !string.IsNullOrEmpty(name)
           && !IPAddress.TryParse(name, out _)
           && !name.EndsWith(".arpa", StringComparison.OrdinalIgnoreCase)
           && !name.EndsWith(".arpa.", StringComparison.OrdinalIgnoreCase);
}
