/*
 * STAND-IN, not the real host. Unity's meshes, materials and the components that hold them, plus
 * Object.Instantiate. Meshes keep their vertex data and compute bounds, normals and tangents for
 * real; materials keep textures and floats by property id (Shader.PropertyToID gives each
 * name a stable id). Transforms keep a parent chain (position and rotation, unit scale). Cameras
 * keep their settings, and Render draws nothing: the target texture is left as it is.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public partial class Object
    {
        private static readonly FieldInfo campoPonteiro = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)
            .GetField("ponteiro", BindingFlags.Instance | BindingFlags.NonPublic);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static Object Instantiate(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            // Only this one object is copied, even when it is a component. Unity's Instantiate of
            // a component clones its whole GameObject, with all its components and children, and
            // returns the matching component of the copy.
            var c = (Object)original.MemberwiseClone();
            campoPonteiro?.SetValue(c, IntPtr.Zero);   // a clone is a new native object
            c.destruido = false;
            c.name = original.name + "(Clone)";
            lock (Vivos) Vivos.Add(c);
            c.CopiarProfundo();
            return c;
        }

        /// <summary>After MemberwiseClone: gives the clone its own copies of mutable data.</summary>
        internal virtual void CopiarProfundo() { }
    }

    public partial class Mesh
    {
        private Vector3[] posicoes = Array.Empty<Vector3>();
        private Vector3[] normais = Array.Empty<Vector3>();
        private Vector4[] tangentes = Array.Empty<Vector4>();
        private Vector2[] uvs = Array.Empty<Vector2>();
        private int[] indices = Array.Empty<int>();
        private Bounds caixa;

        public Mesh() { }

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;
        public int vertexCount => posicoes.Length;
        public Bounds bounds { get => caixa; set => caixa = value; }

        /// <summary>Setting the vertices recalculates the bounds, as Unity does.</summary>
        public Il2CppStructArray<Vector3> vertices
        {
            get => Il2CppStructArray<Vector3>.Envolver((Vector3[])posicoes.Clone());
            set { posicoes = value is null ? Array.Empty<Vector3>() : (Vector3[])value.Itens.Clone(); RecalculateBounds(); }
        }
        public Il2CppStructArray<Vector3> normals
        {
            get => Il2CppStructArray<Vector3>.Envolver((Vector3[])normais.Clone());
            set => normais = value is null ? Array.Empty<Vector3>() : (Vector3[])value.Itens.Clone();
        }
        public Il2CppStructArray<Vector2> uv
        {
            get => Il2CppStructArray<Vector2>.Envolver((Vector2[])uvs.Clone());
            set => uvs = value is null ? Array.Empty<Vector2>() : (Vector2[])value.Itens.Clone();
        }
        public Il2CppStructArray<int> triangles
        {
            get => Il2CppStructArray<int>.Envolver((int[])indices.Clone());
            set
            {
                var t = value is null ? Array.Empty<int>() : (int[])value.Itens.Clone();
                if (t.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                foreach (var i in t)
                    if (i < 0 || i >= posicoes.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                indices = t;
            }
        }

        public void RecalculateBounds()
        {
            if (posicoes.Length == 0) { caixa = default; return; }
            Vector3 mn = posicoes[0], mx = posicoes[0];
            foreach (var p in posicoes) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            caixa = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        /// <summary>Area-weighted face normals summed per vertex (vertices are not welded).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[posicoes.Length];
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                var f = Vector3.Cross(posicoes[b] - posicoes[a], posicoes[c] - posicoes[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normais = n;
        }

        /// <summary>Tangents from the normals and the first UV set; w is the bitangent's sign.</summary>
        public void RecalculateTangents()
        {
            int nv = posicoes.Length;
            var t1 = new Vector3[nv];
            var t2 = new Vector3[nv];
            if (uvs.Length == nv)
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    Vector3 e1 = posicoes[b] - posicoes[a], e2 = posicoes[c] - posicoes[a];
                    float s1 = uvs[b].x - uvs[a].x, s2 = uvs[c].x - uvs[a].x, q1 = uvs[b].y - uvs[a].y, q2 = uvs[c].y - uvs[a].y;
                    float det = s1 * q2 - s2 * q1;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var sdir = (e1 * q2 - e2 * q1) * r;
                    var tdir = (e2 * s1 - e1 * s2) * r;
                    t1[a] += sdir; t1[b] += sdir; t1[c] += sdir;
                    t2[a] += tdir; t2[b] += tdir; t2[c] += tdir;
                }
            var res = new Vector4[nv];
            for (int i = 0; i < nv; i++)
            {
                var n = i < normais.Length ? normais[i] : Vector3.zero;
                var tg = (t1[i] - n * Vector3.Dot(n, t1[i])).normalized;
                if (tg == Vector3.zero) tg = Vector3.Normalize(Vector3.Cross(n, Math.Abs(n.x) < 0.9f ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 1f, 0f)));
                float w = Vector3.Dot(Vector3.Cross(n, t1[i]), t2[i]) < 0f ? -1f : 1f;
                res[i] = new Vector4(tg.x, tg.y, tg.z, w);
            }
            tangentes = res;
        }

        internal override void CopiarProfundo()
        {
            posicoes = (Vector3[])posicoes.Clone(); normais = (Vector3[])normais.Clone(); tangentes = (Vector4[])tangentes.Clone();
            uvs = (Vector2[])uvs.Clone(); indices = (int[])indices.Clone();
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> porNome = new Dictionary<string, Shader>();

        private Shader(string nome) { name = nome; }

        /// <summary>The stand-in has every shader: one Shader per name.</summary>
        public static Shader Find(string name)
        {
            lock (porNome)
            {
                // Any name yields a shader here, made on first request and then kept per name.
                // Unity's Shader.Find returns null for a shader that is not in the build.
                if (porNome.TryGetValue(name, out var s) && s != null) return s;
                return porNome[name] = new Shader(name) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            }
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids[name] = id = 1000 + ids.Count;
                return id;
            }
        }
    }

    public partial class Material
    {
        private Dictionary<int, Texture> texturas = new Dictionary<int, Texture>();
        private Dictionary<int, float> numeros = new Dictionary<int, float>();

        private readonly HashSet<string> palavras = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public void EnableKeyword(string keyword) => palavras.Add(keyword);

        public Material(Shader shader) { this.shader = shader; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public Texture GetTexture(int nameID) => texturas.TryGetValue(nameID, out var t) && t != null ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => texturas[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => numeros.TryGetValue(nameID, out var f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => numeros[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        internal override void CopiarProfundo()
        {
            texturas = new Dictionary<int, Texture>(texturas);
            numeros = new Dictionary<int, float>(numeros);
        }
    }

    public partial class Renderer : Component
    {
        private Material compartilhado;

        public Material sharedMaterial
        {
            get => compartilhado != null ? compartilhado : null;
            set => compartilhado = value;
        }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        private Mesh compartilhada;

        public Mesh sharedMesh
        {
            get => compartilhada != null ? compartilhada : null;
            set => compartilhada = value;
        }
    }

    public partial class GameObject
    {
        private Transform transformInterno;

        public int layer { get; set; }

        /// <summary>Every GameObject has one Transform, made on first use.</summary>
        public Transform transform
        {
            get
            {
                if (transformInterno is null)
                {
                    transformInterno = new Transform { gameObjectInterno = this, name = name };
                    Componentes.Add(transformInterno);
                }
                return transformInterno;
            }
        }
    }

    public partial class Component
    {
        public Transform transform => gameObjectInterno?.transform;
    }

    public partial class Transform : Component
    {
        private Transform pai;
        private Vector3 posLocal;
        private Quaternion rotLocal = Quaternion.identity;

        public Transform parent { get => pai != null ? pai : null; set => SetParent(value, true); }

        public Vector3 localPosition { get => posLocal; set => posLocal = value; }

        public Vector3 position
        {
            get => parent == null ? posLocal : pai.position + pai.rotation * posLocal;
            set => posLocal = parent == null ? value : Quaternion.Inverse(pai.rotation) * (value - pai.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? rotLocal : pai.rotation * rotLocal;
            set => rotLocal = parent == null ? value : Quaternion.Inverse(pai.rotation) * value;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            for (var t = p; t != null; t = t.parent)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("Transform cannot be its own ancestor");
            pai = p;
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        private RenderTexture alvo;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192156866f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// A fixed 16:9 ratio that ignores targetTexture. In Unity the aspect follows the screen or
        /// the target texture until a script sets it.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get => alvo != null ? alvo : null; set => alvo = value; }

        /// <summary>Number of Render calls, for tests; nothing is drawn and the target keeps its pixels.</summary>
        public int Renderizacoes { get; private set; }

        public void Render()
        {
            targetTexture?.Usar();
            Renderizacoes++;
        }
    }
}
