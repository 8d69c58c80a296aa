/*
 * Scatters grass instances over the terrain once in Build and draws them every frame in
 * LateUpdate. Build walks a jittered grid and keeps points by how strongly the grass and optional
 * sparse paint layers cover them and how flat the ground is. It picks a mesh by weight for each
 * kept point and files its transform into a 16-unit chunk with one list per mesh. Draw skips
 * chunks beyond the draw distance and sends the rest in instanced batches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasatia.Client.World
{
    /// <summary>
    /// Breitet Gras und seinen Beisatz über alle Flächen aus, die der Terrain-Künstler gemalt
    /// hat: dort, wo Gras liegt und es zum Boden passt. Gezeichnet wird pro Chunk und Sorte
    /// instanziert (Ein-Aufruf-Weg).
    /// </summary>
    public sealed class GrassField : MonoBehaviour
    {
        const float ChunkSize = 16f;

        public Terrain terrain;
        public Mesh[] meshes;
        public Material[] materials;
        public int grassLayer;

        /// <summary>Je Sorte ein Gewicht.</summary>
        public float[] weights = { 1f, 0.35f, 0.15f };

        public float density = 2.8f;
        public float drawDistance = 80f;
        public int sparseLayer = 3;
        public float sparseFactor = 0.55f;
        public float maxSteepness = 26f;
        public int seed = 11;

        readonly Dictionary<Vector2Int, List<Matrix4x4>[]> _chunks = new Dictionary<Vector2Int, List<Matrix4x4>[]>();
        Mesh[] _meshes;
        RenderParams[] _params;

        public int Count { get; private set; }

        void Start()
        {
            Build();
        }

        public void Build()
        {
            // Clearing first lets Build run again without doubling the blades.
            _chunks.Clear();
            Count = 0;
            if (terrain == null || meshes == null || meshes.Length == 0)
            {
                return;
            }

            _meshes = new Mesh[meshes.Length];
            _params = new RenderParams[meshes.Length];
            for (int i = 0; i < meshes.Length; i++)
            {
                _meshes[i] = meshes[i];
                // With fewer materials than meshes, the extra meshes reuse the last material.
                var m = materials[Mathf.Min(i, materials.Length - 1)];
                m.enableInstancing = true;
                _params[i] = new RenderParams(m)
                {
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    receiveShadows = true,
                    layer = gameObject.layer
                };
            }

            var data = terrain.terrainData;
            var origin = terrain.transform.position;
            var map = data.GetAlphamaps(0, 0, data.alphamapWidth, data.alphamapHeight);
            var layers = data.alphamapLayers;
            // Density is candidates per square unit: 2.8 gives a cell of 1/sqrt(2.8) ≈ 0.6, and
            // the 0.01 floor keeps zero or negative density from dividing by zero.
            var cell = 1f / Mathf.Sqrt(Mathf.Max(0.01f, density));
            var rng = new System.Random(seed);

            float sum = 0f;
            foreach (var w in weights)
            {
                sum += w;
            }

            for (float z = 0; z < data.size.z; z += cell)
            for (float x = 0; x < data.size.x; x += cell)
            {
                // Verwackeltes Raster über dem Boden
                var px = x + (float)rng.NextDouble() * cell;
                var pz = z + (float)rng.NextDouble() * cell;
                float u = px / data.size.x;
                float v = pz / data.size.z;
                // Jitter can push a point past the far edge; those points are dropped.
                if (u >= 1f || v >= 1f)
                {
                    continue;
                }

                int ax = Mathf.Clamp((int)(u * data.alphamapWidth), 0, data.alphamapWidth - 1);
                int ay = Mathf.Clamp((int)(v * data.alphamapHeight), 0, data.alphamapHeight - 1);

                float strength = grassLayer < layers ? map[ay, ax, grassLayer] : 0;
                if (sparseLayer >= 0 && sparseLayer < layers)
                {
                    strength += map[ay, ax, sparseLayer] * sparseFactor;
                }
                // The keep chance is (strength - 0.2) / 0.5. Full grass paint always stays, 0.45
                // keeps about half, and 0.2 or less keeps nothing; a full sparse layer alone adds
                // 0.55 and keeps about 70%.
                if (rng.NextDouble() > (strength - 0.2f) / 0.5f)
                {
                    continue;
                }
                // GetSteepness is in degrees, so the default drops slopes steeper than 26°.
                if (data.GetSteepness(u, v) > maxSteepness)
                {
                    continue;
                }

                var pos = origin + new Vector3(px, data.GetInterpolatedHeight(u, v), pz);
                float r = (float)rng.NextDouble() * sum;
                int mesh = 0;
                // Weighted pick: with weights 1, 0.35, 0.15 the roll r lies in 0..1.5. A roll of
                // 1.2 is still 0.2 after the first subtraction and goes negative after the second,
                // choosing mesh 1. The loop bound keeps the index inside both arrays.
                for (; mesh < weights.Length - 1 && mesh < _meshes.Length - 1; mesh++)
                {
                    r -= weights[mesh];
                    if (r < 0)
                    {
                        break;
                    }
                }
                mesh = Mathf.Min(mesh, _meshes.Length - 1);

                var normal = data.GetInterpolatedNormal(u, v);
                // Spins the blade about its vertical axis, then tilts it halfway toward the ground
                // normal.
                var rot = Quaternion.FromToRotation(Vector3.up, Vector3.Lerp(Vector3.up, normal, 0.5f))
                          * Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                float s = 1f + (float)rng.NextDouble() * 0.8f;
                // Chunk keys are world x and z divided by 16, so x = 37 falls in chunk 2.
                var ck = new Vector2Int(Mathf.FloorToInt(pos.x / ChunkSize), Mathf.FloorToInt(pos.z / ChunkSize));
                if (!_chunks.TryGetValue(ck, out var lists))
                {
                    lists = new List<Matrix4x4>[_meshes.Length];
                    for (int i = 0; i < lists.Length; i++)
                    {
                        lists[i] = new List<Matrix4x4>();
                    }
                    _chunks[ck] = lists;
                }
                // Uniform scale runs from 1 to 1.8, with height stretched by a further 0.85 to
                // 1.15.
                lists[mesh].Add(Matrix4x4.TRS(pos, rot, new Vector3(s, s * (0.85f + (float)rng.NextDouble() * 0.3f), s)));
                Count++;
            }
        }

        void LateUpdate()
        {
            Draw(Camera.main);
        }

        public void Draw(Camera cam)
        {
            if (cam == null || _meshes == null)
            {
                return;
            }
            var camPos = cam.transform.position;
            // One chunk size is added to the range, so a chunk whose centre is just out of range
            // but whose area reaches into it still draws.
            float limit = drawDistance + ChunkSize;
            foreach (var kv in _chunks)
            {
                // The centre takes the camera's height, so only horizontal distance counts.
                var mid = new Vector3((kv.Key.x + 0.5f) * ChunkSize, camPos.y, (kv.Key.y + 0.5f) * ChunkSize);
                if ((mid - camPos).sqrMagnitude > limit * limit)
                {
                    continue;
                }
                for (int i = 0; i < _meshes.Length; i++)
                {
                    var list = kv.Value[i];
                    if (list.Count == 0)
                    {
                        continue;
                    }
                    // Sends at most 1023 instances per call, stepping the start index: 2500 blades
                    // go out as 1023, 1023 and 454.
                    for (int from = 0; from < list.Count; from += 1023)
                    {
                        Graphics.RenderMeshInstanced(_params[i], _meshes[i], 0, list, Mathf.Min(1023, list.Count - from), from);
                    }
                }
            }
        }
    }
}
