/*
 * Drives the shared agent scene through its TCP server on port 4449, the way a remote client
 * would. Each test connects, writes bare command words, waits until Movement's flags change on the
 * server's thread, then runs frames itself with Engine.RunFrame and checks the agent's transform
 * or the JSON messages that came back. The constructor clears the flags and puts the agent back at
 * the origin before each test, because the static scene carries state from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using Xunit;

// The server's port is fixed and its listener never stops: one scene for the whole run, and every
// test that uses it in this class, so that they run one at a time.
public class JobTests
{
    static readonly GameObject agent = Start();
    static readonly Movement movement = agent.GetComponent<Movement>();

    public JobTests()
    {
        movement.FORWARD = movement.LEFT = movement.RIGHT = 0;
        agent.transform.position = new Vector3(0, 0, 0);
        agent.transform.rotation = Quaternion.identity;
    }

    static GameObject Start()
    {
        GameObject built = Program.BuildScene();
        // One frame here runs every component's Start before any test connects.
        Engine.RunFrame(0.02f);
        return built;
    }

    static TcpClient Connect()
    {
        for (int i = 0; ; i++)
        {
            // Refused connections are retried 100 times, 50 ms apart, about five seconds in all;
            // the 101st failure is thrown to the test.
            try { return new TcpClient("127.0.0.1", 4449) { ReceiveTimeout = 5000 }; }
            catch (SocketException) when (i < 100) { Thread.Sleep(50); }
        }
    }

    static void Wait(Func<bool> shows)
    {
        // Polls every 10 ms and fails the test once five seconds pass without the condition
        // holding.
        for (Stopwatch watch = Stopwatch.StartNew(); !shows(); Thread.Sleep(10)) Assert.True(watch.ElapsedMilliseconds < 5000);
    }

    // The flags are set on the server's thread.
    static void Send(TcpClient client, string command, Func<bool> shows)
    {
        client.GetStream().Write(Encoding.ASCII.GetBytes(command));
        Wait(shows);
    }

    static void Step(float seconds)
    {
        // Seconds are rounded to whole 0.02 s frames, so 0.5 gives 25 frames and 1.5 gives 75.
        for (int i = 0; i < Math.Round(seconds / 0.02f); i++) Engine.RunFrame(0.02f);
    }

    // Every message that has come so far.
    static List<JsonElement> Messages(TcpClient client)
    {
        // Reading stops as soon as no bytes are buffered, so only what arrives within this pause
        // and the reads is returned.
        Thread.Sleep(100);
        StringBuilder text = new StringBuilder();
        byte[] buffer = new byte[4096];
        while (client.GetStream().DataAvailable) text.Append(Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer)));
        // Splitting on '}' and adding it back only works while every message is a flat object with
        // no nested braces.
        return text.ToString().Split('}', StringSplitOptions.RemoveEmptyEntries).Select(m => JsonDocument.Parse(m + "}").RootElement).ToList();
    }

    static float Field(JsonElement message, string name) => message.GetProperty(name).GetSingle();

    [Fact]
    public void DriveMovesAndTurnsTheAgent()
    {
        using TcpClient client = Connect();
        Send(client, "FORWARD", () => movement.FORWARD == 1);
        Step(0.5f);
        // 25 frames of 0.02 s ending at z = 4 means forward motion of 8 units a second.
        Assert.Equal(4, agent.transform.position.z, 3);
        Send(client, "LEFT", () => movement.LEFT == 1 && movement.FORWARD == 0);
        Step(0.5f);
        // Half a second of LEFT leaves the agent turned 20 degrees, so turning runs at 40 degrees
        // a second; a full second of RIGHT then ends 20 degrees the other way.
        Assert.Equal(-Math.Sin(20 * Math.PI / 180), agent.transform.forward.x, 3);
        Send(client, "RIGHT", () => movement.RIGHT == 1 && movement.LEFT == 0);
        Step(1);
        Assert.Equal(Math.Sin(20 * Math.PI / 180), agent.transform.forward.x, 3);
        // z is still 4 because LEFT cleared FORWARD, as the wait above requires.
        Assert.Equal(4, agent.transform.position.z, 3);
        // There is no flag to wait on here, so the pause lets the server read the word; the flags
        // must still be RIGHT only.
        client.GetStream().Write(Encoding.ASCII.GetBytes("BACK"));
        Thread.Sleep(200);
        Assert.Equal((0, 0, 1), (movement.FORWARD, movement.LEFT, movement.RIGHT));
    }

    [Fact]
    public void TelemetryFitsHowFarTheAgentWent()
    {
        // A comma as the decimal separator must not reach the JSON.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        using TcpClient client = Connect();
        Send(client, "FORWARD", () => movement.FORWARD == 1);
        Step(1);
        JsonElement last = Messages(client).Last();
        float traveled = Field(last, "TraveledDistance");
        Assert.Equal(0, Field(last, "Status"));
        Assert.InRange(traveled, agent.transform.position.z - 1.61f, agent.transform.position.z);
        Assert.Equal(10 - traveled - agent.transform.localScale.y, Field(last, "Distance"), 3);
        Assert.Equal(8 * 0.2f, Field(last, "PartialDistance"), 3);
    }

    [Fact]
    public void CrashPutsTheAgentBackAndTellsTheClient()
    {
        using TcpClient client = Connect();
        Send(client, "RIGHT", () => movement.RIGHT == 1);
        Step(0.5f);
        Send(client, "FORWARD", () => movement.FORWARD == 1);
        // Frames run until z stops growing, which is when the crash puts the agent back; every
        // frame before that must stay short of the wall face at 10.
        for (float far = 0, now = 0; now >= far; now = agent.transform.position.z)
        {
            far = now;
            Engine.RunFrame(0.02f);
            Assert.True(far < 10);
        }
        Assert.Equal(new Vector3(0, 0, 0), agent.transform.position);
        Assert.Equal(Quaternion.identity, agent.transform.rotation);
        Assert.Contains(Messages(client), m => Field(m, "Status") == -1);
    }

    [Fact]
    public void DisconnectStopsTheAgentAndTheNextClientDrivesIt()
    {
        using (TcpClient first = Connect()) Send(first, "FORWARD", () => movement.FORWARD == 1);
        // The using block has closed the first client; frames keep running inside the wait until
        // FORWARD drops to 0.
        Wait(() => { Engine.RunFrame(0.02f); return movement.FORWARD == 0; });
        using TcpClient next = Connect();
        Send(next, "LEFT", () => movement.LEFT == 1);
    }

    [Fact]
    public void ResetWithTelemetryUnreadLetsTheNextClientDrive()
    {
        TcpClient first = Connect();
        Send(first, "FORWARD", () => movement.FORWARD == 1);
        Step(1.5f);
        // A zero linger makes Close send a TCP reset instead of an orderly close, with 1.5 seconds
        // of telemetry never read.
        first.LingerState = new LingerOption(true, 0);
        first.Client.Close();
        Wait(() => { Engine.RunFrame(0.02f); return movement.FORWARD == 0; });
        // The constructor ran only at the start, so the position is reset by hand before the next
        // client drives.
        agent.transform.position = new Vector3(0, 0, 0);
        using TcpClient next = Connect();
        Send(next, "FORWARD", () => movement.FORWARD == 1);
        Step(0.5f);
        Assert.Equal(4, agent.transform.position.z, 3);
    }
}
