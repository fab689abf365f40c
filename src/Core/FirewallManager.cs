using System;
using System.Reflection;

namespace PacketHound.Core
{
    /// <summary>
    /// Shared firewall naming constants and the small amount of interpretation we put around
    /// the policy COM object.
    /// </summary>
    public static partial class FirewallManager
    {
        public const string UserGroup = "PacketHound";
        public const string WindowsGroup = "PacketHound (Windows components)";
        public const string RulePrefix = "PacketHound: ";
        public const string TemporaryMarker = "Removed when the app quits.";

        // Every remote address is one COM property write, which is RPC to the firewall service, so a
        // rule holds no more than this many; an app that touches far more keeps the newest.
        private const int MaxRemoteAddresses = 1000;

        // INetFwRule.Action
        public const int ActionBlock = 0;
        public const int ActionAllow = 1;

        // INetFwRule.Direction
        private const int DirectionOut = 2;
        // INetFwRule.Protocol
        private const int ProtocolAny = 256;
        // NET_FW_PROFILE2_ALL (Domain + Private + Public)
        private const int ProfilesAll = int.MaxValue;
        // NET_FW_PROFILE2_ALL, expanded (Domain = 1, Private = 2, Public = 4)
        private const int ProfilesAllBits = 7;
        private const string SelfRuleTitle = "PacketHound (update checks, HTTPS only)";

        /// <summary>A caller's " (signed by X)" suffix, or null when we have nothing to name. Shared
        /// so a rule reads the same wherever it comes from.</summary>
        public static string? SignerNote(string? signer) => signer != null ? $" (signed by “{signer}”)" : null;

        /// <summary>"Domain", "Private", "Public", or the number.</summary>
        public static string ProfileName(int p) => p switch
        {
            1 => "Domain",
            2 => "Private",
            4 => "Public",
            _ => p.ToString()
        };

        /// <summary>Where the firewall's COM classes come from: Windows, unless a test hands in a stand-in.</summary>
        internal static Func<string, Type> ComType = progId => Type.GetTypeFromProgID(progId, true)!;

        // HNetCfg.FwPolicy2 and everything it hands back are COM interfaces, so they come to us as
        // dynamic and InvokeMember does the dispatch.
        private static dynamic CreatePolicy() => Activator.CreateInstance(ComType("HNetCfg.FwPolicy2"))!;
        /// <summary>
        /// Profile-indexed properties such as DefaultOutboundAction are reached through
        /// InvokeMember, with the profile as the index argument. For example, index 4 reads the
        /// Public profile. Every caller builds a fresh policy object, so nothing is cached between
        /// reads.
        /// </summary>
        private static object? GetIndexed(object o, string property, int index) => o.GetType()
            .InvokeMember(property, BindingFlags.GetProperty, null, o, new object[] { index });
        /// <summary>
        /// For a property put, the argument array holds the index first and the value last, which
        /// is the order the COM dispatch expects.
        /// </summary>
        private static void SetIndexed(object o, string property, int index, object value) => o.GetType()
            .InvokeMember(property, BindingFlags.SetProperty, null, o, new object[] { index, value! });

        /// <summary>NET_FW_ACTION for outbound, one profile at a time.</summary>
        public static int GetDefaultOutboundAction(int profile) => Convert.ToInt32(GetIndexed(CreatePolicy(), "DefaultOutboundAction", profile)!);

        /// <summary>
        /// Takes one profile bit (1, 2 or 4) and ActionBlock or ActionAllow. The value goes
        /// straight to the firewall service, and neither argument is checked here.
        /// </summary>
        public static void SetDefaultOutboundAction(int profile, int action) => SetIndexed(CreatePolicy(), "DefaultOutboundAction", profile, action);

        /// <summary>Whether Windows Defender Firewall is on at all for a profile. With it off the
        /// profile's rules don't matter and its default outbound action is unused.</summary>
        public static bool IsFirewallEnabled(int profile) => Convert.ToBoolean(GetIndexed(CreatePolicy(), "FirewallEnabled", profile)!);

        /// <summary>The profiles Windows is currently applying, as bits (Domain = 1, Private = 2,
        /// Public = 4).</summary>
        public static int CurrentProfileTypes => Convert.ToInt32(CreatePolicy().CurrentProfileTypes);
    }

}
