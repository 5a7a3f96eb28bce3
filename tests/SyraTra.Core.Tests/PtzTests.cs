/*
 * Drives the PTZ service of the shared camera and reads every move back, covering absolute,
 * relative, continuous and stop moves and the full preset cycle. The fixture keeps PTZ state and
 * presets between tests, so each test sets its own starting position and finds presets by token or
 * name.
 */
using SyraTra.Core.Models.PTZ;

namespace SyraTra.Core.Tests;

public class PtzTests : IClassFixture<StandInCamera>
{
    private readonly StandInCamera _camera;

    public PtzTests(StandInCamera camera)
    {
        _camera = camera;
    }

    [Fact]
    public async Task Moves_are_read_back_through_status_and_position()
    {
        // A null authenticator lets the PTZ helper use its own default authentication.
        var ptz = _camera.Ptz(null);

        await ptz.AbsoluteMoveAsync("profile_1", new PtzPosition { Pan = 0.5f, Tilt = -0.25f, Zoom = 0.1f });
        var position = await ptz.GetPositionAsync("profile_1");
        Assert.Equal((0.5f, -0.25f, 0.1f), (position.Pan, position.Tilt, position.Zoom));

        await ptz.RelativeMoveAsync("profile_1", new PtzVector { X = 0.25f, Y = 0.25f, Z = 0.5f });
        position = await ptz.GetPositionAsync("profile_1");
        // Relative moves add to the current position: 0.5+0.25 gives a pan of 0.75, -0.25+0.25 a
        // tilt of 0, and 0.1+0.5 a zoom of 0.6.
        Assert.Equal((0.75f, 0f, 0.6f), (position.Pan, position.Tilt, position.Zoom));

        // A continuous move with a one-second timeout stops by itself, so after 1.5 seconds the
        // status no longer reports movement.
        await ptz.ContinuousMoveAsync("profile_1", new PtzVector { X = 0.1f }, TimeSpan.FromSeconds(1));
        Assert.True((await ptz.GetStatusAsync("profile_1")).IsMoving);
        await Task.Delay(1500);
        Assert.False((await ptz.GetStatusAsync("profile_1")).IsMoving);

        await ptz.ContinuousMoveAsync("profile_1", new PtzVector { X = 0.1f }, TimeSpan.FromSeconds(5));
        Assert.True((await ptz.GetStatusAsync("profile_1")).IsMoving);
        // StopAsync ends a move well before its five-second timeout.
        await ptz.StopAsync("profile_1");
        Assert.False((await ptz.GetStatusAsync("profile_1")).IsMoving);
    }

    [Fact]
    public async Task Presets_are_set_listed_gone_to_and_removed()
    {
        var ptz = _camera.Ptz(null);
        await ptz.AbsoluteMoveAsync("profile_1", new PtzPosition { Pan = -0.5f, Tilt = 0.5f, Zoom = 0.5f });

        var token = await ptz.SetPresetAsync("profile_1", "Gate");
        // Presets from other tests may exist, so the new one is picked out by its token.
        var preset = Assert.Single(await ptz.GetPresetsAsync("profile_1"), p => p.Token == token);
        Assert.Equal(("Gate", -0.5f, 0.5f, 0.5f), (preset.Name, preset.Position!.Pan, preset.Position.Tilt, preset.Position.Zoom));

        await ptz.AbsoluteMoveAsync("profile_1", new PtzPosition { Pan = -0.25f });
        // Setting a preset with an existing token overwrites it and returns the same token,
        // storing the current pan of -0.25.
        Assert.Equal(token, await ptz.SetPresetAsync("profile_1", "Gate", token));
        Assert.Equal(-0.25f, Assert.Single(await ptz.GetPresetsAsync("profile_1"), p => p.Name == "Gate").Position!.Pan);

        // An empty PtzPosition moves away from the preset, so the later goto has something to
        // restore.
        await ptz.AbsoluteMoveAsync("profile_1", new PtzPosition());
        await ptz.GotoPresetAsync("profile_1", token);
        Assert.Equal(-0.25f, (await ptz.GetPositionAsync("profile_1")).Pan);

        await ptz.RemovePresetAsync("profile_1", token);
        Assert.DoesNotContain(await ptz.GetPresetsAsync("profile_1"), p => p.Token == token);
        // Going to a removed preset fails with HttpRequestException whose message says there is no
        // such preset.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => ptz.GotoPresetAsync("profile_1", token));
        Assert.Contains("No preset", error.Message);
        // A pan of 2 is outside the range the camera accepts, so the move is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => ptz.AbsoluteMoveAsync("profile_1", new PtzPosition { Pan = 2 }));
    }
}
