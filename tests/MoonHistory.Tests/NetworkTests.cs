/*
 * Host and client run as separate example processes that talk over a local port. Each test checks
 * what both print, and for all-time logs, what the client wrote in its own folder. The host starts
 * hosting and the client joins only after "> start" is echoed; the client's closing wait 6 gives
 * the history sync time to arrive. NoHostTests rely on waits longer than the mod's 23 seconds of
 * timers, so they run slowly.
 */
using System.IO;
using Xunit;

namespace MoonHistory.Tests;

/// <summary>A host and a client, two example processes in folders of their own.</summary>
public class NetworkTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own port.
    /// </summary>
    private readonly int _port = ExampleProcess.FreePort();

    private ExampleProcess Host(string settings = "")
    {
        var host = new ExampleProcess();
        // Settings go first so they apply before the save loads.
        host.Send(settings + "\nhost save1 " + _port + "\ncrew Alice Bob\nstart");
        host.WaitFor("> start");
        return host;
    }

    private ExampleProcess Join(string settings = "")
    {
        var client = new ExampleProcess();
        // Join comes before crew, so Bob's crew entry is the local player's controller.
        client.Send(settings + "\njoin Bob " + _port + "\ncrew Alice Bob\nstart\nwait 6");
        return client;
    }

    [Fact]
    public void A_client_that_joins_shows_the_hosts_visits_in_this_run()
    {
        using var host = Host();
        // The closing wait keeps the host running frames, so it can still answer the client that
        // joins later.
        host.Send(Scripts.MoonDay + "\nwait 10");
        host.WaitFor("recorded");
        using var client = Join();
        client.Send("route ExperimentationLevel 41 Experimentation\nshow");
        var output = client.End();
        Assert.Contains("Got this run's history from the host: 1 visit(s)", output);
        // The host's visit counts only for this run; the client's all-time log stays at 0.
        Assert.Contains("Visits: 1 this run · 0 all time · last: day 1", output);
        Assert.Contains("Sent this run's history to client 1: 1 visit(s)", host.Output);
    }

    [Fact]
    public void A_day_the_client_was_in_goes_into_its_all_time_log()
    {
        using var host = Host();
        host.Send("wait 6");
        using var client = Join();
        client.WaitFor("Got this run's history from the host: 0 visit(s)");
        // Both sides play the same day. The client's log takes the host's record, not one made
        // locally.
        client.Send(Scripts.MoonDay + "\nwait 8");
        host.Send(Scripts.MoonDay + "\nwait 5");
        var output = client.End();
        Assert.Contains("Day 1 on 41 Experimentation received from the host: haul 230 (kept), 1 death(s)", output);
        Assert.DoesNotContain("recorded locally", output);
        var v = Visit.FromJson(File.ReadAllText(Path.Combine(client.Folder, "BepInEx/MoonHistory/visits.jsonl")).Trim());
        Assert.Equal((230, false), (v.Haul, v.Host));
        Assert.EndsWith("-1", v.Id);
    }

    [Fact]
    public void A_firing_on_the_host_starts_the_clients_run_again()
    {
        using var host = Host();
        host.Send(Scripts.MoonDay + "\nwait 6");
        host.WaitFor("recorded");
        using var client = Join();
        client.WaitFor("Got this run's history from the host: 1 visit(s)");
        host.Send("fire\nwait 3");
        client.Send("wait 6\nroute ExperimentationLevel 41 Experimentation\nshow");
        var output = client.End();
        Assert.Contains("Host: crew fired, new run started", output);
        // Only the output after the firing notice is searched.
        Assert.Contains("History: never landed here", output.Split("Host: crew fired")[1]);
    }

    [Fact]
    public void A_client_with_AcceptFromHost_off_keeps_to_its_own_history()
    {
        using var host = Host();
        host.Send(Scripts.MoonDay + "\nwait 10");
        host.WaitFor("recorded");
        // With AcceptFromHost off, the host still sends, but the client keeps to its own history.
        using var client = Join("set Network AcceptFromHost false");
        client.Send("route ExperimentationLevel 41 Experimentation\nshow");
        var output = client.End();
        Assert.Contains("Sent this run's history to client 1", host.Output);
        Assert.DoesNotContain("Got this run's history", output);
        Assert.Contains("History: never landed here", output);
    }
}

/// <summary>Clients whose sync gives up: 3 + 10 + 10 seconds of the mod's own timers.</summary>
public class NoHostTests
{
    [Fact]
    public void A_client_with_no_host_records_its_own_day_to_all_time_only()
    {
        // The wait of 24 seconds outlasts the 3 + 10 + 10 = 23 seconds before the client gives up,
        // so the day after it is recorded locally.
        var output = ExampleProcess.Run("join Bob " + ExampleProcess.FreePort() + "\ncrew Alice Bob\nstart\nwait 24\n" + Scripts.MoonDay + "\nshow" +
            "\nland\ndie Alice Drowning\ndie Bob Drowning\nleave\ntakeoff 0");
        Assert.Contains("nothing listens on 127.0.0.1", output);
        Assert.Contains("The host doesn't seem to run MoonHistory", output);
        Assert.Contains("Day 1 on 41 Experimentation recorded locally (all time only): haul 200 (vanilla), 1 death(s)", output);
        Assert.Contains("History: host has no MoonHistory · all time 1 visit, avg 200", output);
        // A wipe: the 350 on the client's ship at landing is lost.
        Assert.Contains("Day 2 on 41 Experimentation recorded locally (all time only): haul 0 (vanilla), 2 death(s), team wipe (lost 350)", output);
    }

    [Fact]
    public void A_host_with_SendToClients_off_shares_nothing()
    {
        var port = ExampleProcess.FreePort();
        using var host = new ExampleProcess();
        // The host waits 30 seconds so it is still listening while the client, started after it,
        // spends its 24.
        host.Send("set Network SendToClients false\nhost save1 " + port + "\ncrew Alice Bob\nstart\n" + Scripts.MoonDay + "\nwait 30");
        host.WaitFor("recorded");
        var output = ExampleProcess.Run("join Bob " + port + "\nstart\nwait 24\nroute ExperimentationLevel 41 Experimentation\nshow");
        Assert.Contains("joined 127.0.0.1", output);
        // With no answer to the first request the client asks once more, then treats the host as
        // having no MoonHistory.
        Assert.Contains("No reply from the host yet; asking once more", output);
        Assert.Contains("  This run: host has no MoonHistory", output);
        Assert.DoesNotContain("Sent this run's history", host.Output);
    }
}
