using Microsoft.Xna.Framework;

namespace Client.Data.BMD
{
    /// <summary>A skinned model: meshes whose vertices hang on bones, and the bones' keyframes per action.</summary>
    public class BMD
    {
        public string Name { get; set; }
        public BMDTextureMesh[] Meshes { get; set; } = Array.Empty<BMDTextureMesh>();
        public BMDTextureBone[] Bones { get; set; } = Array.Empty<BMDTextureBone>();
        public BMDTextureAction[] Actions { get; set; } = Array.Empty<BMDTextureAction>();
    }

    public class BMDTextureMesh
    {
        public BMDTextureVertex[] Vertices { get; set; } = Array.Empty<BMDTextureVertex>();
        public Vector2[] TexCoords { get; set; } = Array.Empty<Vector2>();
        public BMDTriangle[] Triangles { get; set; } = Array.Empty<BMDTriangle>();
        public string TexturePath { get; set; }
    }

    /// <summary>A vertex in the space of the bone it hangs on.</summary>
    public struct BMDTextureVertex
    {
        public short Node;
        public Vector3 Position;
    }

    /// <summary>Three corners, each a vertex index and a texture-coordinate index.</summary>
    public struct BMDTriangle
    {
        public short Vertex0, Vertex1, Vertex2;
        public short TexCoord0, TexCoord1, TexCoord2;
    }

    public class BMDTextureBone
    {
        /// <summary>The placeholder for an unused bone slot; compared by reference.</summary>
        public static readonly BMDTextureBone Dummy = new() { Parent = -1 };

        public string Name { get; set; }
        public short Parent { get; set; } = -1;

        /// <summary>Keyframes per action: index by action, then by key.</summary>
        public BMDBoneKeys[] Keys { get; set; } = Array.Empty<BMDBoneKeys>();
    }

    public class BMDBoneKeys
    {
        public Vector3[] Positions { get; set; } = Array.Empty<Vector3>();
        public Quaternion[] Rotations { get; set; } = Array.Empty<Quaternion>();
    }

    public class BMDTextureAction
    {
        public int NumAnimationKeys { get; set; }
        public float PlaySpeed { get; set; } = 1f;
    }
}
