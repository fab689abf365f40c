// The firewall stand-in's rules and PacketHound's data folder are one per machine, so the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
