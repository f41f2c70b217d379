// Stand-in for Godot's C# API (GodotSharp 4.4.1): resources (themes, styleboxes, fonts, shaders, materials, textures) that hold values and draw nothing, and a RenderingServer without a rendering device.
using System;
using System.Collections.Generic;
using Godot.Collections;

namespace Godot
{
    /// <summary>
    /// Imitates Godot resources as plain holders of values. Duplicate copies fields by reflection,
    /// and Theme keeps its items in one dictionary keyed by kind, type and name. The
    /// rendering-device classes hand back new or empty Rids and do no GPU work.
    /// </summary>
    public class Resource : RefCounted
    {
        public Resource() { }
        [NonSerialized] private Rid _rid;
        public Rid GetRid() => _rid.IsValid ? _rid : _rid = Rid.New();

        /// <summary>A copy of the same class with the same values (sub-resources copied too when asked).</summary>
        public Resource Duplicate(bool subresources = false)
        {
            var copy = (Resource)Activator.CreateInstance(GetType(), nonPublic: true)!;
            const System.Reflection.BindingFlags bf = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            for (var t = GetType(); t != null && t != typeof(RefCounted); t = t.BaseType)
                foreach (var f in t.GetFields(bf))
                {
                    if ((f.Attributes & System.Reflection.FieldAttributes.NotSerialized) != 0 || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    var v = f.GetValue(this);
                    if (v is System.Collections.IDictionary d && f.GetValue(copy) is System.Collections.IDictionary td)
                    {
                        td.Clear();
                        foreach (System.Collections.DictionaryEntry e in d) td[e.Key] = subresources && e.Value is Resource r ? r.Duplicate(true) : e.Value;
                    }
                    else if (!f.IsInitOnly) f.SetValue(copy, subresources && v is Resource r ? r.Duplicate(true) : v);
                }
            return copy;
        }
    }

    public class Font : Resource
    {
        internal Font() { }
    }

    public class FontFile : Font
    {
        public FontFile() { }
    }

    public class Theme : Resource
    {
        public Theme() { }
        private readonly Dictionary<string, object?> _items = new();
        public Font DefaultFont { get; set; }
        public int DefaultFontSize { get; set; } = -1;

        private void SetItem(string kind, StringName name, StringName themeType, object? value) => _items[$"{kind}/{themeType}/{name}"] = value;
        internal T? Get<T>(string kind, StringName name, string themeType) where T : class => _items.GetValueOrDefault($"{kind}/{themeType}/{name}") as T;

        public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => SetItem("stylebox", name, themeType, texture);
        public void SetFontSize(StringName name, StringName themeType, int fontSize) => SetItem("font_size", name, themeType, fontSize);
        public void SetColor(StringName name, StringName themeType, Color color) => SetItem("color", name, themeType, color);
    }

    public class StyleBox : Resource
    {
        public StyleBox() { }
        public float ContentMarginLeft { get; set; } = -1;
        public float ContentMarginTop { get; set; } = -1;
        public float ContentMarginRight { get; set; } = -1;
        public float ContentMarginBottom { get; set; } = -1;
    }

    public class StyleBoxFlat : StyleBox
    {
        public StyleBoxFlat() { }
        public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
        public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
        private int _borderWidth, _cornerRadius;
        public void SetBorderWidthAll(int width) => _borderWidth = width;
        public void SetCornerRadiusAll(int radius) => _cornerRadius = radius;
    }

    public class Material : Resource { public Material() { } }

    public class Shader : Resource
    {
        public Shader() { }
        public string Code { get; set; } = "";
    }

    public class ShaderMaterial : Material
    {
        public ShaderMaterial() { }
        private readonly Dictionary<string, Variant> _params = new();
        public Shader Shader { get; set; }
        public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
        public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out var v) ? v : default;
    }

    public class Texture : Resource { public Texture() { } }

    public class Texture2D : Texture { public Texture2D() { } }

    public class ViewportTexture : Texture2D
    {
        public ViewportTexture() { }
        internal Viewport? Viewport;
    }

    public class TextureLayered : Texture { public TextureLayered() { } }
    public class TextureLayeredRD : TextureLayered
    {
        internal TextureLayeredRD() { }
        public Rid TextureRdRid { get; set; }
    }
    public class Texture2DArrayRD : TextureLayeredRD { public Texture2DArrayRD() { } }

    /// <summary>No renderer here: GetRenderingDevice() answers null, and the render loop only keeps its flag.</summary>
    public static class RenderingServer
    {
        public static class SignalName
        {
            public static readonly StringName FramePostDraw = "frame_post_draw";
        }

        public static RenderingServerInstance Singleton { get; } = new();
        public static bool RenderLoopEnabled { get; set; } = true;
        public static event Action FramePostDraw { add => Singleton.Connect(SignalName.FramePostDraw, Callable.From(value)); remove => Singleton.Disconnect(SignalName.FramePostDraw, Callable.From(value)); }
        public static RenderingDevice GetRenderingDevice() => null!;
        /// <summary>
        /// Always answers an empty Rid here, whereas Godot answers the rendering-device texture
        /// behind the given texture.
        /// </summary>
        public static Rid TextureGetRdTexture(Rid texture, bool srgb = false) => default;
        public static void CallOnRenderThread(Callable callable) => callable.Call();
    }

    public class RenderingServerInstance : GodotObject
    {
        internal RenderingServerInstance() { }
    }

    public class RenderingDevice : GodotObject
    {
        public enum TextureType : long { Type1D = 0, Type2D = 1, Type3D = 2, Cube = 3, Type1DArray = 4, Type2DArray = 5, CubeArray = 6, Max = 7 }
        [Flags] public enum TextureUsageBits : long { SamplingBit = 1, ColorAttachmentBit = 2, DepthStencilAttachmentBit = 4, StorageBit = 8, StorageAtomicBit = 16, CpuReadBit = 32, CanUpdateBit = 64, CanCopyFromBit = 128, CanCopyToBit = 256, InputAttachmentBit = 512 }
        public enum DataFormat : long { R8G8B8A8Unorm = 36, R8G8B8A8Srgb = 42, Max = 232 }

        internal RenderingDevice() { }
        /// <summary>
        /// Answers a fresh default format whatever texture is passed, unlike Godot, which reports
        /// the texture's own format.
        /// </summary>
        public RDTextureFormat TextureGetFormat(Rid texture) => new();
        public Rid TextureCreate(RDTextureFormat format, RDTextureView view, Array<byte[]> data = null) => Rid.New();
        /// <summary>
        /// Copies nothing and always answers Ok, while Godot copies the given region between the
        /// two textures.
        /// </summary>
        public Error TextureCopy(Rid fromTexture, Rid toTexture, Vector3 fromPos, Vector3 toPos, Vector3 size, uint srcMipmap, uint dstMipmap, uint srcLayer, uint dstLayer) => Error.Ok;
    }

    public class RDTextureFormat : RefCounted
    {
        public RDTextureFormat() { }
        public RenderingDevice.DataFormat Format { get; set; } = RenderingDevice.DataFormat.R8G8B8A8Unorm;
        public uint Width { get; set; } = 1;
        public uint Height { get; set; } = 1;
        public uint Depth { get; set; } = 1;
        public uint ArrayLayers { get; set; } = 1;
        public uint Mipmaps { get; set; } = 1;
        public RenderingDevice.TextureType TextureType { get; set; } = RenderingDevice.TextureType.Type2D;
        public RenderingDevice.TextureUsageBits UsageBits { get; set; }
    }

    public class RDTextureView : RefCounted { public RDTextureView() { } }
}
