/*
 * Checks meshes built in code or from JSON on Moon scene props, MoonSurfaceSnap placement on a
 * hand-made terrain, and the terrain kit's fly camera in the Terrain scene. MeshOf reads the
 * MeshFilter's shared mesh, so tests compare the exact mesh object a component assigned. Where
 * identity matters, components are configured while inactive and then enabled, so their setup sees
 * the new values.
 */
using System.Linq;
using LunarTerrain256Kit;
using MissionMoon.Gameplay;
using UnityEngine;
using Xunit;

namespace MissionMoon.Tests
{
    // Props of the Moon scene and the terrain kit's fly camera.
    public class PropTests
    {
        /// <summary>
        /// Expects a MeshFilter on the object. The shared mesh can be null, as the empty art mesh
        /// shows.
        /// </summary>
        static Mesh MeshOf(Component c) { return c.GetComponent<MeshFilter>().sharedMesh; }

        [Fact]
        public void J17MeshShapesBuildWithNormalsAndBoundsAndFreeTheirMesh()
        {
            using var s = new Session("Moon");
            var rocket = Host.FindActive("Rocket").transform;
            Assert.Equal(1.3f, MeshOf(rocket.Find("Hull")).bounds.max.y, 3);
            var band = rocket.Find("Orange band").GetComponent<MoonMeshShape>();
            // The band's extents give a radius of 0.16 and a half-height of 0.025.
            Assert.Equal(new Vector3(.16f, .025f, .16f), MeshOf(band).bounds.extents);
            var bell = MeshOf(rocket.Find("Engine bell"));
            Assert.Equal(.035f, bell.bounds.min.y, 3);
            // Every fin normal must have unit length within 0.001.
            Assert.True(MeshOf(rocket.Find("Fin0")).normals.All(n => Mathf.Abs(n.magnitude - 1f) < 1e-3f));
            var crystal = MeshOf(Host.FindActive("Deposit Kreep").transform);
            var rock = MeshOf(Host.FindActive("Deposit Iron").transform);
            Assert.Equal((1.45f, .9f), (crystal.bounds.max.y, rock.bounds.max.y));
            Assert.True(crystal.normals.Length == crystal.vertexCount && crystal.normals[0].magnitude > .99f);

            // Changing the radius and toggling the component rebuilds the mesh; extents above 0.29
            // show the new radius of 0.3 took effect.
            band.radius = .3f;
            band.enabled = false;
            band.enabled = true;
            s.Do("wait .1");
            Assert.True(MeshOf(band) != null && MeshOf(band).bounds.extents.x > .29f);
            // Kept so that destroying the object can be shown to destroy its mesh too; Unity's ==
            // null is true for destroyed objects.
            var owned = MeshOf(band);
            Object.Destroy(band.gameObject);
            s.Do("wait .1");
            Assert.True(owned == null);
        }

        [Fact]
        public void J18ArtMeshLoadsJsonGeometrySharesItAndRebuilds()
        {
            using var s = new Session("Moon");
            var hull = Host.FindActive("Base").transform.Find("Hull").GetComponent<MoonArtMesh>();
            var mesh = MeshOf(hull);
            // The JSON hull gives 6 vertices, an 11 × 3.2 × 7.5 box and an upward first normal.
            Assert.Equal(6, mesh.vertexCount);
            Assert.Equal(new Vector3(11f, 3.2f, 7.5f), mesh.bounds.size);
            Assert.Equal(Vector3.up, mesh.normals[0]);
            // Inactive first, so the geometry is set before the component starts. Sharing the same
            // asset must yield the very same Mesh instance.
            var twin = new GameObject("Twin hull", typeof(MoonArtMesh));
            twin.SetActive(false);
            twin.GetComponent<MoonArtMesh>().geometry = hull.geometry;
            twin.SetActive(true);
            Assert.Same(mesh, MeshOf(twin.transform));

            // Assigning a new asset rebuilds within a frame; three vertices replace six.
            hull.geometry = new TextAsset("{\"vertices\":[{\"x\":0,\"y\":0,\"z\":0},{\"x\":0,\"y\":2,\"z\":0},{\"x\":1,\"y\":0,\"z\":0}],\"triangles\":[0,1,2]}");
            s.Do("wait .1");
            Assert.Equal(3, MeshOf(hull).vertexCount);
            var empty = new GameObject("Empty art", typeof(MoonArtMesh));
            empty.SetActive(false);
            // JSON without vertices gives no mesh at all.
            empty.GetComponent<MoonArtMesh>().geometry = new TextAsset("{\"triangles\":[0,1,2]}");
            empty.SetActive(true);
            s.Do("wait .1");
            Assert.Null(MeshOf(empty.transform));
        }

        [Fact]
        public void J19SurfaceSnapTakesTheHighestOfNineSamplesAndLeavesOffTerrainObjects()
        {
            // Clears the scene without a Session, so only the objects built below exist.
            Host.Reset(System.IO.Path.GetTempPath());
            var data = new TerrainData { heightmapResolution = 33, size = new Vector3(32f, 10f, 32f) };
            var ramp = new float[33, 33];
            // Heights rise linearly along x, so the surface at x is x / 32 × 10 m.
            for (int z = 0; z < 33; z++) for (int x = 0; x < 33; x++) ramp[z, x] = x / 32f;
            data.SetHeights(0, 0, ramp);
            new GameObject("Slope").AddComponent<Terrain>().terrainData = data;

            var prop = new GameObject("Prop");
            prop.SetActive(false);
            prop.transform.position = new Vector3(16f, 50f, 16f);
            var snap = prop.AddComponent<MoonSurfaceSnap>();
            snap.footprint = new Vector2(4f, 2f);
            prop.SetActive(true);
            // A 4 × 2 footprint centred at x = 16 reaches x = 18. That is the highest point, 18 ×
            // 10 / 32 = 5.625 m, and the 0.02 offset is added on top.
            Assert.Equal(new Vector3(16f, 18f * 10f / 32f + .02f, 16f), prop.transform.position);

            snap.footprint = Vector2.zero;
            snap.offset = 0f;
            // With no footprint and no offset the centre height is used: 16 × 10 / 32 = 5 m.
            snap.Snap();
            Assert.Equal(5f, prop.transform.position.y, 4);
            // A point off the terrain is left where it is.
            prop.transform.position = new Vector3(-5f, 7f, 3f);
            snap.Snap();
            Assert.Equal(new Vector3(-5f, 7f, 3f), prop.transform.position);
        }

        [Fact]
        public void J20FlyCameraMovesLooksAndChangesSpeed()
        {
            using var s = new Session("Terrain");
            var fly = Object.FindFirstObjectByType<LunarFlyCamera>();
            var t = fly.transform;
            t.rotation = Quaternion.identity;
            fly.enabled = false;
            // Re-enabling after resetting the rotation makes the camera start its look from
            // identity.
            fly.enabled = true;
            // Movement still happens with time scale 0, so the camera moves by unscaled time: 1 s
            // of D gives 200 units.
            Time.timeScale = 0f;
            Vector3 start = t.position;
            s.Do("hold 1 D");
            Assert.Equal(200f, t.position.x - start.x, 0);
            s.Do("hold .5 UpArrow LeftShift", "hold .5 PageUp");
            // Half a second of UpArrow with shift adds 800 forward, eight times the base speed.
            // Half a second of PageUp adds 100 upward.
            Assert.True((t.position - start - new Vector3(200f, 100f, 800f)).magnitude < .01f);
            s.Do("look 100 0");
            // Mouse movement without the right button does not turn the camera.
            Assert.Equal(Quaternion.identity, t.rotation);
            s.Do("look 100 -2000 RightButton");
            // With the right button, 100 units give 12° of yaw, and -2000 vertically stops at 88°
            // of pitch.
            Assert.Equal(12f, t.eulerAngles.y, 3);
            Assert.Equal(88f, t.eulerAngles.x, 3);
            s.Do("scroll 240");
            // Scrolling 240 multiplies the speed by 1.44.
            Assert.Equal(200f * 1.44f, fly.moveSpeed, 2);
            // Thirty steps of -360 drive the speed down to its floor of 1.
            for (int i = 0; i < 30; i++) Player.Command("scroll -360");
            Assert.Equal(1f, fly.moveSpeed);
        }
    }
}
