/*
 * Unity component whose per-frame Update drives AudioRuntime.Tick and whose destruction calls
 * AudioRuntime.Shutdown.
 */
using System;
using UnityEngine;

namespace SelroTra.ReviveVoice;

public sealed class ReviveAudioHost : MonoBehaviour
{
    public ReviveAudioHost(IntPtr pointer) : base(pointer)
    {
    }

    private void Update()
    {
        AudioRuntime.Tick();
    }

    private void OnDestroy()
    {
        AudioRuntime.Shutdown();
    }
}
