/*
 * Holds two fixed pose tables and a chair mesh that is read on demand from a binary file in the
 * plugin's asset folder. LoadChair fills ChairMesh, ChairScabbardMouth, ChairScabbardRot and
 * SitDrop in a single pass. ChairMesh is assigned last, after every other read has succeeded, so a
 * true return means all four values are filled. Only one read is attempted: chairTried is set
 * before the file is opened, so after a failure every later call returns false without touching
 * the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MiyabiMercenary
{
    // the character select pose: standing and seated bone rotations, and the
    // chair mesh with its scabbard placement, loaded from miyabi_chair.bin
    internal static class MenuPose
    {
        // standing pose rotations, keyed by bone name
        internal static readonly Dictionary<string, Quaternion> Bones = new Dictionary<string, Quaternion> {
            { "下半身",  new Quaternion(0.000000f,  0.087156f, 0.000000f, 0.996195f) },
            { "上半身",  new Quaternion(0.000000f,  0.087156f, 0.000000f, 0.996195f) },
            { "上半身2", new Quaternion(0.000000f, -0.121869f, 0.000000f, 0.992546f) },
            { "頭",      new Quaternion(-0.034426f, -0.051374f, 0.026766f,  0.997727f) },
            { "左足",    new Quaternion(-0.033363f,  0.002079f,  0.012721f,  0.999360f) },
            { "左ひざ",  new Quaternion(0.006620f, -0.000310f, -0.001026f, 0.999978f) },
            { "左足首",  new Quaternion(0.026209f, -0.045418f, -0.012847f,  0.998542f) },
            { "右足",    new Quaternion(-0.014470f, -0.000858f, -0.001759f, 0.999893f) },
            { "右ひざ",  new Quaternion(-0.010146f,  0.000170f, -0.010460f, 0.999894f) },
            { "右足首",  new Quaternion(0.025114f, -0.042783f,  0.011144f,  0.998707f) },
            { "左腕",    new Quaternion(-0.007692f, -0.010880f, 0.364737f,  0.931015f) },
            { "左ひじ",  new Quaternion(-0.325638f,  0.487627f, 0.238560f,  0.774125f) },
            { "左手首",  new Quaternion(-0.400695f,  0.816284f, 0.006041f,  0.416039f) },
            { "右腕",    new Quaternion(-0.014342f,  0.002160f, -0.377092f, 0.926062f) },
            { "右ひじ",  new Quaternion(-0.013781f, -0.020993f, -0.026088f, 0.999344f) },
        };

        // seated pose rotations, keyed by bone name
        internal static readonly Dictionary<string, Quaternion> SitBones = new Dictionary<string, Quaternion> {
            { "上半身",  new Quaternion(-0.034899f,  0.000000f,  0.000000f, 0.999391f) },
            { "頭",      new Quaternion(-0.017442f, -0.001826f, 0.034852f, 0.999239f) },
            { "左足",    new Quaternion(-0.656177f,  0.037971f, -0.101191f, 0.746826f) },
            { "左ひざ",  new Quaternion( 0.592692f, -0.044670f,  0.118187f, 0.795458f) },
            { "左足首",  new Quaternion( 0.079356f, -0.014420f, -0.014578f, 0.996635f) },
            { "右足",    new Quaternion(-0.658765f, -0.038855f,  0.101517f, 0.744455f) },
            { "右ひざ",  new Quaternion( 0.597992f,  0.044283f, -0.119462f, 0.791312f) },
            { "右足首",  new Quaternion( 0.075964f,  0.015770f,  0.014540f, 0.996880f) },
            { "左腕",    new Quaternion(-0.115886f,  0.146091f, 0.363204f,  0.912859f) },
            { "左ひじ",  new Quaternion(-0.195818f,  0.285689f, 0.027791f,  0.937691f) },
            { "左手首",  new Quaternion( 0.586056f,  0.355085f, -0.032015f, 0.727619f) },
            { "右腕",    new Quaternion(-0.117729f, -0.144104f, -0.356305f, 0.915653f) },
            { "右ひじ",  new Quaternion(-0.200160f, -0.282574f, -0.028772f, 0.937688f) },
            { "右手首",  new Quaternion(-0.581216f,  0.364688f, -0.032102f, -0.726746f) },
            { "Q_0_0",  new Quaternion(-0.629320f,  0.000000f, -0.000000f, 0.777146f) },
            { "Q_0_1",  new Quaternion(-0.458008f,  0.018146f, -0.259503f, 0.850034f) },
            { "Q_0_2",  new Quaternion(-0.171081f,  0.017313f, -0.247589f, 0.953484f) },
            { "Q_0_3",  new Quaternion(-0.020925f,  0.006964f, -0.099593f, 0.994784f) },
            { "Q_0_4",  new Quaternion( 0.008928f,  0.002786f, -0.039843f, 0.999162f) },
            { "Q_0_5",  new Quaternion( 0.011013f,  0.000786f, -0.011234f, 0.999876f) },
            { "Q_0_7",  new Quaternion( 0.011013f, -0.000786f,  0.011234f, 0.999876f) },
            { "Q_0_8",  new Quaternion( 0.008928f, -0.002786f,  0.039843f, 0.999162f) },
            { "Q_0_9",  new Quaternion(-0.020925f, -0.006964f,  0.099593f, 0.994784f) },
            { "Q_0_10", new Quaternion(-0.171081f, -0.017313f,  0.247589f, 0.953484f) },
            { "Q_0_11", new Quaternion(-0.458008f, -0.018146f,  0.259503f, 0.850034f) },
        };

        internal const float ScabbardGrip = 0.7f;
        internal const float SheathedKatana = 1.25f;

        /// <summary>
        /// These stay at their defaults until LoadChair succeeds; ChairScabbardRot starts at
        /// identity so it is a valid rotation even before any load.
        /// </summary>
        internal static Mesh ChairMesh;
        internal static Vector3 ChairScabbardMouth;
        internal static Quaternion ChairScabbardRot = Quaternion.identity;
        internal static float SitDrop;
        /// <summary>
        /// Set once at the first attempt and never cleared, whether that attempt succeeds or fails.
        /// </summary>
        private static bool chairTried;

        /// <summary>
        /// Returns true at once while the mesh exists. Otherwise it returns false if a load was
        /// already tried, and only then reads the file. The check uses Unity's object truth test,
        /// so a mesh destroyed after a good load counts as absent; chairTried then makes the call
        /// return false instead of rebuilding it.
        /// </summary>
        internal static bool LoadChair()
        {
            if (ChairMesh)
                return true;
            if (chairTried)
                return false;
            // Set before the try block so an exception still marks the attempt as made.
            chairTried = true;
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(Plugin.AssetsDir, "miyabi_chair.bin"))))
                {
                    // Local reader for three floats in x, y, z order, 12 bytes per call; it shares
                    // the reader with the reads below, so call order follows file order.
                    Vector3 V() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // The file must open with these eight characters; a mismatch throws into the
                    // catch below, and the chair is reported unavailable.
                    if (new string(r.ReadChars(8)) != "MCHAIR01")
                        throw new InvalidDataException("bad miyabi_chair.bin");
                    // Layout is a vertex count, then all positions, then all normals as separate
                    // blocks (not interleaved), then an index count and the indices.
                    int vc = r.ReadInt32();
                    Vector3[] vv = new Vector3[vc];
                    Vector3[] vn = new Vector3[vc];
                    for (int i = 0; i < vc; i++) vv[i] = V();
                    for (int i = 0; i < vc; i++) vn[i] = V();
                    int ic = r.ReadInt32();
                    int[] tri = new int[ic];
                    for (int i = 0; i < ic; i++) tri[i] = r.ReadInt32();
                    Mesh m = new Mesh { name = "MiyabiChair", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    // Unity meshes default to 16-bit indices, which cannot address more than 65535
                    // vertices; for example, 70000 vertices switches the mesh to 32-bit indices.
                    if (vc > 65000)
                        m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    m.vertices = vv;
                    m.normals = vn;
                    // A zero-filled array gives each vertex the coordinate (0,0), so the mesh has
                    // a UV channel the same length as its vertex array.
                    m.uv = new Vector2[vc];
                    // Triangles are set after vertices because Unity checks every index against
                    // the current vertex count.
                    m.triangles = tri;
                    m.RecalculateBounds();
                    m.RecalculateTangents();
                    // The trailing section after the mesh holds the scabbard mouth position, a
                    // rotation as x y z w, and SitDrop. A file that ends early throws here, before
                    // ChairMesh is assigned.
                    ChairScabbardMouth = V();
                    ChairScabbardRot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    SitDrop = r.ReadSingle();
                    ChairMesh = m;
                    return true;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the method reports failure.
                Plugin.Log.LogWarning("Miyabi chair unavailable, standing pose used: " + e.Message);
                return false;
            }
        }
    }
}
