/*
 * Reads miyabi.bin front to back in one pass. Every section is a count followed by its items, so
 * reordering or resizing any field shifts all reads after it. It builds a skinned body mesh with
 * one submesh per texture and bind poses taken from bone positions alone. It also builds two
 * weapon meshes, and keeps finger rotations, palms, particles, links and colliders as plain data.
 * Index maps bone names to their position in Bones, and the string indexer returns -1 for a name
 * that is not present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace MiyabiMercenary
{
    // loader for miyabi.bin (MIYABI01): strings are int32 utf8 length + bytes,
    // quaternions x y z w floats. bones and her body mesh, one submesh per
    // texture, followed by finger rotations, palms, weapons, particles, links
    // and colliders
    internal sealed class MiyabiData
    {
        internal sealed class Bone
        {
            public string Name;
            public int Parent;
            /// <summary>
            /// Load turns this into the bone's translation-only bind pose.
            /// </summary>
            public Vector3 Pos;
            public int InheritFrom;
            public float InheritRatio;
        }

        public Bone[] Bones;
        public Mesh Body;
        // one texture file name per submesh, in mesh order
        public string[] SubmeshTextures;

        // spring bone particles with their parameters
        internal sealed class Particle
        {
            public int Bone;
            public Vector3 Tip;
            public int Parent;
            public int Anchor;
            public int Group;
            public float Limit;
            public float Stiff, Drag, Grav;
            public float Radius;
        }

        public Particle[] Particles;

        // derived bones: dst follows src by ratio
        public (int dst, int src, float ratio)[] Links;

        internal sealed class Collider
        {
            public int Bone;
            public Vector3 A; // capsule segment
            public Vector3 B;
            public float Radius;
        }

        public Collider[] Colliders;

        /// <summary>
        /// Returns -1 instead of throwing, so callers must check for a missing name.
        /// </summary>
        public int this[string name] => Index.TryGetValue(name, out int i) ? i : -1;

        // finger bone rotations, keyed by bone index
        public Dictionary<int, Quaternion> FingerCurl = new Dictionary<int, Quaternion>();

        // palm positions of both hands
        public Vector3[] Palm = new Vector3[2];
        // her katana and scabbard meshes: index 0 katana, 1 scabbard
        public Weapon[] Weapons = new Weapon[2];

        internal sealed class Weapon
        {
            public Mesh Mesh;
            public Vector3 Muzzle;
        }

        /// <summary>
        /// Filled while bones are read; if two bones share a name, the later index replaces the
        /// earlier one.
        /// </summary>
        public Dictionary<string, int> Index = new Dictionary<string, int>();

        private static Vector3 V(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Reads an int32 byte count, then that many bytes decoded as UTF-8; for example, a count
        /// of 6 followed by the bytes of "頭" plus one more character yields a two-character name.
        /// </summary>
        private static string S(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

        public static MiyabiData Load(string path)
        {
            MiyabiData d = new MiyabiData();
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // The header is compared as eight ASCII bytes; anything else throws before any
                // data is built.
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "MIYABI01")
                    throw new InvalidDataException("bad miyabi.bin");
                int nb = r.ReadInt32();
                d.Bones = new Bone[nb];
                for (int i = 0; i < nb; i++)
                {
                    d.Bones[i] = new Bone { Name = S(r), Parent = r.ReadInt32(), Pos = V(r), InheritFrom = r.ReadInt32(), InheritRatio = r.ReadSingle() };
                    d.Index[d.Bones[i].Name] = i;
                }
                int nv = r.ReadInt32();
                // Vertex data comes in four separate blocks of nv entries each: positions,
                // normals, UVs, then skin weights.
                Vector3[] vert = new Vector3[nv], nrm = new Vector3[nv];
                Vector2[] uv = new Vector2[nv];
                BoneWeight[] w = new BoneWeight[nv];
                for (int i = 0; i < nv; i++) vert[i] = V(r);
                for (int i = 0; i < nv; i++) nrm[i] = V(r);
                for (int i = 0; i < nv; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < nv; i++)
                {
                    // All four bone indices come before the four weights for each vertex; the
                    // weights are stored exactly as read, with no normalisation.
                    int b0 = r.ReadInt32(), b1 = r.ReadInt32(), b2 = r.ReadInt32(), b3 = r.ReadInt32();
                    w[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                }
                // The body always uses 32-bit indices, whatever its vertex count.
                Mesh m = new Mesh { name = "MiyabiBody", indexFormat = IndexFormat.UInt32 };
                m.vertices = vert;
                m.normals = nrm;
                m.uv = uv;
                m.boneWeights = w;
                int nsub = r.ReadInt32();
                // The submesh count must be set before SetTriangles targets submesh s; each
                // submesh record is its texture name, an index count and the indices.
                m.subMeshCount = nsub;
                d.SubmeshTextures = new string[nsub];
                for (int s = 0; s < nsub; s++)
                {
                    d.SubmeshTextures[s] = S(r);
                    int ni = r.ReadInt32();
                    int[] tri = new int[ni];
                    for (int i = 0; i < ni; i++) tri[i] = r.ReadInt32();
                    m.SetTriangles(tri, s);
                }
                Matrix4x4[] bp = new Matrix4x4[nb];
                // Each bind pose is the inverse of a pure translation to the bone's position, so
                // bones are treated as unrotated at rest. For example, with Pos (0,1,0), a vertex
                // at (0,1.2,0) sits at (0,0.2,0) in that bone's space.
                for (int i = 0; i < nb; i++) bp[i] = Matrix4x4.Translate(-d.Bones[i].Pos);
                m.bindposes = bp;
                m.RecalculateBounds();
                m.RecalculateTangents();
                // This flag keeps the mesh from being freed by Resources.UnloadUnusedAssets.
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                d.Body = m;
                {
                    // The finger section is a count, then pairs of bone index and x y z w
                    // rotation; a repeated index overwrites the earlier rotation.
                    int nf = r.ReadInt32();
                    for (int i = 0; i < nf; i++)
                    {
                        int bi = r.ReadInt32();
                        d.FingerCurl[bi] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                }
                d.Palm[0] = V(r);
                d.Palm[1] = V(r);
                // Exactly two weapon blocks follow, katana first and then scabbard. Each has the
                // same block layout as the body without weights, then one trailing point stored as
                // Muzzle.
                for (int gi = 0; gi < 2; gi++)
                {
                    int nv2 = r.ReadInt32();
                    Vector3[] gv = new Vector3[nv2], gn = new Vector3[nv2];
                    Vector2[] gu = new Vector2[nv2];
                    for (int i = 0; i < nv2; i++) gv[i] = V(r);
                    for (int i = 0; i < nv2; i++) gn[i] = V(r);
                    for (int i = 0; i < nv2; i++) gu[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int nt = r.ReadInt32();
                    int[] gt = new int[nt];
                    for (int i = 0; i < nt; i++) gt[i] = r.ReadInt32();
                    Mesh gm = new Mesh { name = gi == 0 ? "MiyabiKatana" : "MiyabiScabbard" };
                    gm.vertices = gv;
                    gm.normals = gn;
                    gm.uv = gu;
                    gm.triangles = gt;
                    gm.RecalculateBounds();
                    gm.RecalculateTangents();
                    gm.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    d.Weapons[gi] = new Weapon { Mesh = gm, Muzzle = V(r) };
                }
                int np = r.ReadInt32();
                d.Particles = new Particle[np];
                for (int i = 0; i < np; i++)
                {
                    // Object initialisers evaluate left to right, so these reads consume bone,
                    // tip, parent, anchor and group in file order, followed by the five floats
                    // below.
                    Particle p = new Particle { Bone = r.ReadInt32(), Tip = V(r), Parent = r.ReadInt32(), Anchor = r.ReadInt32(), Group = r.ReadInt32() };
                    p.Limit = r.ReadSingle();
                    p.Stiff = r.ReadSingle();
                    p.Drag = r.ReadSingle();
                    p.Grav = r.ReadSingle();
                    p.Radius = r.ReadSingle();
                    d.Particles[i] = p;
                }
                int nl = r.ReadInt32();
                d.Links = new (int, int, float)[nl];
                for (int i = 0; i < nl; i++)
                    d.Links[i] = (r.ReadInt32(), r.ReadInt32(), r.ReadSingle());
                int nc = r.ReadInt32();
                d.Colliders = new Collider[nc];
                for (int i = 0; i < nc; i++)
                    d.Colliders[i] = new Collider { Bone = r.ReadInt32(), A = V(r), B = V(r), Radius = r.ReadSingle() };
            }
            return d;
        }
    }
}
