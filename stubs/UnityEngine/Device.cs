/*
 * Plain stand-in for the Unity engine, which can't be had here. This file covers the
 * UnityEngine.Rendering namespace: the graphics device types that SystemInfo reports.
 */
namespace UnityEngine.Rendering;

public enum GraphicsDeviceType { Direct3D11, Null, OpenGLCore, Vulkan, Metal, Direct3D12 }
