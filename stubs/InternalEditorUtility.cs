/*
 * Stand-in for the Unity editor's API: the internal editor utilities that src/ calls. The editor
 * version comes from the UNITY_VERSION environment variable, a 2019 editor by default, and the
 * desktop is a fixed 2560 by 1440 screen at 0,0.
 */
using System;
using UnityEngine;
namespace UnityEditorInternal {
  public static class InternalEditorUtility {
    public static Version GetUnityVersion() =>
      Version.Parse(Environment.GetEnvironmentVariable("UNITY_VERSION") ?? "2019.4.40");

    public static Rect GetBoundsOfDesktopAtPoint(Vector2 point) => new Rect(0f, 0f, 2560f, 1440f);
  }
}
