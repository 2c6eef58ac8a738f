/*
 * Runs the built Program.dll as a child process for each test, answers its first stdin prompt with
 * the loopback address, and checks its WebSocket behaviour through real clients on the default
 * port. Stdout lines are gathered into one string that WaitFor polls, so log assertions can only
 * test that a text appeared somewhere so far. Each Connect expects the server's first message to
 * be the client count, which is why tests connect in order and expect "1" then "2".
 */
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ProgramTests : IDisposable
{
    readonly Process program = Process.Start(new ProcessStartInfo("dotnet", AppContext.BaseDirectory + "Program.dll") { RedirectStandardInput = true, RedirectStandardOutput = true });
    string output = "";

    public ProgramTests()
    {
        // Lines arrive on a thread-pool thread; output only grows, so a text once seen stays
        // found.
        program.OutputDataReceived += (sender, line) => output += line.Data + "\n";
        program.BeginOutputReadLine();
        program.StandardInput.WriteLine("127.0.0.1");
        WaitFor("Server start.");
    }

    public void Dispose()
    {
        program.Kill();
        program.WaitForExit();
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, before the assertion fails.
    /// </summary>
    void WaitFor(string text)
    {
        for (var i = 0; i < 100 && !output.Contains(text); i++)
        {
            Thread.Sleep(100);
        }
        Assert.Contains(text, output);
    }

    static async Task<ClientWebSocket> Connect(string expectedCount)
    {
        var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri("ws://127.0.0.1/"), default);
        Assert.Equal(expectedCount, await Receive(client));
        return client;
    }

    /// <summary>
    /// Reads a single frame of at most 100 bytes and gives up after five seconds, so every relayed
    /// message in these tests must stay short.
    /// </summary>
    static async Task<string> Receive(ClientWebSocket client)
    {
        var buffer = new byte[100];
        var result = await client.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    [Fact]
    public async Task NewClientIsToldTheCountIncludingItself()
    {
        await Connect("1");
        await Connect("2");
        WaitFor("New Session");
    }

    /// <summary>
    /// "abcdHello" comes back as "Hello" to both clients, and "ab", shorter than four characters,
    /// comes back empty.
    /// </summary>
    [Fact]
    public async Task TextGoesToEveryClientLessFourCharacters()
    {
        var sender = await Connect("1");
        var other = await Connect("2");
        foreach (var (sent, relayed) in new[] { ("abcdHello", "Hello"), ("ab", "") })
        {
            await sender.SendAsync(Encoding.UTF8.GetBytes(sent), WebSocketMessageType.Text, true, default);
            Assert.Equal(relayed, await Receive(sender));
            Assert.Equal(relayed, await Receive(other));
        }
        // The nine in the log is the byte length of "abcdHello".
        WaitFor("Message(0009) Recieved");
        // While 500 clients connect and close in the background, the sender keeps sending nine
        // zero bytes and reading the reply.
        var churn = Task.Run(async () => { for (var i = 0; i < 500; i++) { var client = new ClientWebSocket(); await client.ConnectAsync(new Uri("ws://127.0.0.1/"), default); await client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default); } });
        while (!churn.IsCompleted)
        {
            await sender.SendAsync(new byte[9], WebSocketMessageType.Text, true, default);
            await Receive(sender);
        }
    }

    [Fact]
    public async Task BinaryGoesToEveryClientAsTextLessFourCharacters()
    {
        var sender = await Connect("1");
        var other = await Connect("2");
        // "ééééHi" is ten UTF-8 bytes, matching the logged 010; four characters are dropped, not
        // four bytes, leaving "Hi".
        await sender.SendAsync(Encoding.UTF8.GetBytes("ééééHi"), WebSocketMessageType.Binary, true, default);
        Assert.Equal("Hi", await Receive(sender));
        Assert.Equal("Hi", await Receive(other));
        WaitFor("Binary(010) Recieved");
    }

    [Fact]
    public async Task ClosedClientLeavesTheCount()
    {
        var leaving = await Connect("1");
        await Connect("2");
        await leaving.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        WaitFor("Session Close");
        // The count is "2" again because the closed client no longer counts, leaving the remaining
        // one plus the new one.
        await Connect("2");
    }
}
