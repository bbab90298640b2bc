/*
 * Unit tests for AppSession's state transitions and mount bookkeeping, PasswordStrength's scores
 * and feedback, and the core extension methods. Those extensions acknowledge server events, pick
 * locked mounted disks from a pong, connect or reconnect without throwing, turn API errors into
 * user messages and observe fire-and-forget failures. Connections are NSubstitute substitutes of
 * IConnectionManager, so the tests assert on the calls they receive.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using VallaDor.Desktop.Core.Constants;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Tests;

public class AppSessionTests
{
    [Fact]
    public void Transitions_FollowTheTable()
    {
        var session = new AppSession();
        // A new session cannot jump to DiskMounted; it must pass through SignedOut, Authenticated
        // and DeviceRegistered first. DiskMounted may repeat, Locked cannot go to DiskMounted, and
        // ClearSession returns to SignedOut.
        Assert.Throws<InvalidOperationException>(() => session.TransitionTo(AppState.DiskMounted));
        session.TransitionTo(AppState.SignedOut);
        session.TransitionTo(AppState.Authenticated);
        session.TransitionTo(AppState.DeviceRegistered);
        session.TransitionTo(AppState.DiskMounted);
        session.TransitionTo(AppState.DiskMounted);
        session.TransitionTo(AppState.Locked);
        Assert.Throws<InvalidOperationException>(() => session.TransitionTo(AppState.DiskMounted));
        session.ClearSession();
        Assert.Equal(AppState.SignedOut, session.State);
    }

    [Fact]
    public void Mounts_RejectDuplicatesAndRemoveByPathIgnoringCase()
    {
        var session = new AppSession();
        session.AddMount("d1", "/v/Disk.img", "/Volumes/A", "A");
        // A second mount with the same disk id is rejected, even when its paths differ.
        Assert.Throws<InvalidOperationException>(() => session.AddMount("d1", "/v/other", "/Volumes/B"));
        // Mounts returns a snapshot: the removal below leaves this copy with its single entry.
        var snapshot = session.Mounts;
        // Removal by VHD path ignores case and returns the disk id; removing by id afterwards
        // yields null.
        Assert.Equal("d1", session.TryRemoveMountByVhd("/V/disk.IMG"));
        Assert.Single(snapshot);
        Assert.Equal(0, session.MountCount);
        Assert.Null(session.TryRemoveMount("d1"));
    }
}

public class PasswordStrengthTests
{
    /// <summary>
    /// The cases span scores 0 to 4. A short password, a lowercase-only one and a long
    /// capitals-and-digits one all score 0.
    /// </summary>
    [Theory]
    [InlineData("short", 0)]
    [InlineData("abcdefgh", 0)]
    [InlineData("Tr0ub4dor&3x", 3)]
    [InlineData("Correct-Horse-Battery-9", 4)]
    [InlineData("PASSWORD123456", 0)]
    [InlineData("aaaBcd1!xyz9", 1)]
    public void Score(string password, int expected) =>
        Assert.Equal(expected, PasswordStrength.Check(password).Score);

    [Fact]
    public void Feedback_ListsMissingClassesAfterWarnings()
    {
        // Warnings come first, followed by the missing character classes, in this fixed order.
        var result = PasswordStrength.Check("123abcdefgh");
        Assert.Equal(["Avoid sequential characters", "Add uppercase letters", "Add special characters"], result.Feedback);
    }
}

public class ExtensionTests
{
    private static WsEventMessage Event(string json) =>
        JsonSerializer.Deserialize<WsEventMessage>(json, JsonDefaults.CamelCase)!;

    [Fact]
    public async Task Ack_IsSentOnlyWhenTheEventCarriesACommandId()
    {
        var connection = Substitute.For<IConnectionManager>();
        // Only the event carrying commandId c9 is acknowledged, so exactly one SendAckAsync with
        // lock_ack and c9 is expected.
        var evt = Event("""{"event":"admin_disk_locked","data":{"diskId":"d1"},"commandId":"c9"}""");
        Assert.Equal("d1", evt.GetDiskId());
        await evt.SendAckIfPresentAsync(connection, "lock_ack", NullLogger.Instance);
        await Event("""{"event":"unlock"}""").SendAckIfPresentAsync(connection, "unlock_ack", NullLogger.Instance);
        await connection.Received(1).SendAckAsync(new WsAckMessage("lock_ack", "c9"), Arg.Any<CancellationToken>());
    }

    [Fact]
    public void LockedMountedDiskIds_AreTheLockedOnesStillMounted()
    {
        var session = new AppSession();
        session.AddMount("a", "/p/a", "/Volumes/a");
        session.AddMount("b", "/p/b", "/Volumes/b");
        // The pong lists b and c as locked, but only b is mounted in the session, so the result is
        // just b.
        var pong = new WsPongMessage("pong", ["b", "c"]);
        Assert.Equal(["b"], pong.GetLockedMountedDiskIds(session));
    }

    [Fact]
    public async Task ConnectSafe_LogsAFailureInsteadOfThrowing()
    {
        var connection = Substitute.For<IConnectionManager>();
        // ConnectAsync faults; the helper must log the failure rather than throw, and must not
        // start the heartbeat.
        connection.ConnectAsync("t", Arg.Any<CancellationToken>()).Returns(Task.FromException(new IOException("down")));
        await connection.ConnectSafeAsync("t", NullLogger.Instance, default);
        connection.DidNotReceive().StartHeartbeat();
    }

    [Fact]
    public async Task Reconnect_StopsOnceConnected()
    {
        var connection = Substitute.For<IConnectionManager>();
        var session = new AppSession { BearerToken = "tok" };
        // IsConnected reports false twice and then true. The loop must call ConnectAsync once with
        // the session's token and start the heartbeat once.
        connection.IsConnected.Returns(false, false, true);
        await connection.ReconnectWithBackoffAsync(session, NullLogger.Instance, 1, default);
        await connection.Received(1).ConnectAsync("tok", Arg.Any<CancellationToken>());
        connection.Received(1).StartHeartbeat();
    }

    [Fact]
    public void HandleApiError_NamesAnExpiredSession()
    {
        string? shown = null;
        // A 401 produces the session-expired text; other errors show the message followed by the
        // code in parentheses.
        new VallaDorApiException(System.Net.HttpStatusCode.Unauthorized, "UNAUTHORIZED", "no").HandleApiError(m => shown = m);
        Assert.Equal("Session expired. Please sign in again.", shown);
        new VallaDorApiException(System.Net.HttpStatusCode.Forbidden, "DISK_LOCKED", "Disk is locked").HandleApiError(m => shown = m);
        Assert.Equal("Disk is locked (DISK_LOCKED)", shown);
    }

    [Fact]
    public async Task FireAndForget_ObservesFailures()
    {
        // Awaiting must complete without rethrowing the faulted task's exception.
        await Task.FromException(new InvalidOperationException()).FireAndForget(NullLogger.Instance, "op");
    }
}
