/*
 * Unit checks that need no server or scene: the BIMFileManager disk cache round trip and its
 * refusal, BIMMaterial colours and cutoff, BIMCoordinate's Y/Z swap, and the JSON shapes of the
 * Outlet models sent to the hosting app. The cache tests write into the work path a new
 * BIMFileManager creates, and they delete that directory in finally whether or not the asserts
 * pass.
 */
using System;
using System.IO;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace BIMUnity.Tests
{
    /// <summary>
    /// The disk cache, materials, coordinates and the messages sent to the hosting app.
    /// </summary>
    public class ModelTests
    {
        [Fact]
        public void cacheReadsBackChunksAndMetaData()
        {
            var writer = new BIMFileManager();
            FileURL path = writer.workPath;
            try
            {
                // Chunks written separately are read back separately. readOffset lists their
                // lengths, 3 then 2, and readNext returns null after the last chunk.
                writer.write(new byte[] { 1, 2, 3 });
                writer.write(new byte[] { 4, 5 });
                writer.writeMetaData("{\"objects\":[{\"_i\":7,\"_t\":\"IfcWall\"}]}");
                // The writer is closed before the same path is opened for reading.
                writer.close();

                var reader = new BIMFileManager(path);
                Assert.Equal(new long[] { 3, 2 }, reader.readOffset());
                Assert.Equal(new byte[] { 1, 2, 3 }, reader.readNext());
                Assert.Equal(new byte[] { 4, 5 }, reader.readNext());
                Assert.Null(reader.readNext());
                BIMMetaData meta = reader.readMetaData();
                reader.close();
                Assert.Equal(1, meta.count);
                Assert.Equal("IfcWall", meta.find(7).type);
            }
            finally
            {
                // On success this is a second close after the one at 615, so close must tolerate
                // being called twice. It also runs when an assert fails earlier.
                writer.close();
                Directory.Delete(path, true);
            }
        }

        [Fact]
        public void cacheMissingFileIsRefused()
        {
            var writer = new BIMFileManager();
            FileURL path = writer.workPath;
            try
            {
                // Only data is written here, with no writeMetaData call; the path is then invalid,
                // and opening it throws.
                writer.write(new byte[] { 1 });
                writer.close();

                Assert.False(BIMFileManager.workPathValid(path));
                Assert.Throws<Exception>(() => new BIMFileManager(path));
            }
            finally
            {
                writer.close();
                Directory.Delete(path, true);
            }
        }

        [Fact]
        public void materialColoursByTypeAndCutoffFromAlpha()
        {
            // Windows are half transparent. The DEFAULT type maps to (216, 109, 0)/255. An unknown
            // IFC type throws ArgumentException.
            Assert.Equal(0.5f, BIMMaterial.standardColor("IfcWindow").a);
            Assert.Equal(new Color(216f / 255, 109f / 255, 0f), BIMMaterial.standardColor(BIMMaterialType.DEFAULT));
            Assert.Throws<ArgumentException>(() => BIMMaterial.standardColor("IfcUnknown"));

            Material material = BIMMaterial.transparentMaterial(new Color(1f, 1f, 1f, 0.6f));
            // Alpha 0.6 gives a cutoff of 0.8 to five decimal places, on the multi-vertex
            // transparent shader.
            Assert.Equal(0.8f, material.GetFloat("_Cutoff"), 5);
            Assert.Equal("Custom/MultiVerticesTransparent", material.shader.name);
        }

        [Fact]
        public void coordinateSwapsYAndZ()
        {
            Assert.Equal(new Vector3(1f, 3f, 2f), BIMCoordinate.convertVector3(new Vector3(1f, 2f, 3f)));

            // A Bounds carrying the minimum as centre and the maximum as size.
            var coordinate = new BIMCoordinate(new Bounds(new Vector3(1f, 2f, 3f), new Vector3(5f, 10f, 7f)));
            // Min (1, 2, 3) and max (5, 10, 7) give BIM centre (3, 6, 5) and size (4, 8, 4). The
            // Unity bounds swap y and z of both, giving centre (3, 5, 6) and size (4, 4, 8).
            Assert.Equal(new Vector3(3f, 6f, 5f), coordinate.BIMBounds.center);
            Assert.Equal(new Vector3(4f, 8f, 4f), coordinate.BIMBounds.size);
            Assert.Equal(new Vector3(3f, 5f, 6f), coordinate.UnityBounds.center);
            Assert.Equal(new Vector3(4f, 4f, 8f), coordinate.UnityBounds.size);
        }

        [Fact]
        public void outletEnvelopeAndEventRect()
        {
            var envelope = new OutletModel<OutletEventModel>(new OutletEventModel("select", new Rect(10f, 20f, 300f, 40f), "wall"), 2);
            // The envelope carries the code, the payload's full type name and its model as result.
            // The rect is written as the string "x,y,w,h".
            Assert.Equal("{\"code\":2,\"interface\":\"BIMUnity.OutletEventModel\",\"result\":"
                         + "{\"event\":\"select\",\"info\":\"wall\",\"rect\":\"10,20,300,40\"}}", envelope.toModel().ToString());

            // With Rect.zero the rect key is left out entirely.
            JSONNode noRect = new OutletEventModel("tap", Rect.zero, "x").toModel();
            Assert.Null(noRect["rect"]);
            Assert.Equal("tap", noRect["event"].Value);
        }

        [Fact]
        public void outletPayloadKeys()
        {
            // A loading model reports status true with percent and path on progress, and status
            // false with error and stack on failure. A bare response has status false and null
            // fields. A query model nests its JSON node under query.
            Assert.Equal("{\"status\":true,\"percent\":0.5,\"path\":\"/m\"}", new OutletLoadingModel(0.5f, "/m").toModel().ToString());
            Assert.Equal("{\"status\":false,\"error\":\"boom\",\"stack\":\"at x\"}", new OutletLoadingModel("boom", "at x").toModel().ToString());
            Assert.Equal("{\"status\":false,\"type\":\"load\",\"error\":null,\"stack\":null}", new OutletResponseModel("load").toModel().ToString());
            Assert.Equal("{\"type\":\"select\",\"query\":{\"oid\":7}}",
                         new OutletQueryModel("select", JSONNode.Parse("{\"oid\":7}")).toModel().ToString());
        }
    }
}
