/*
 * A DirectContext3D server that draws each queued item as a solid or wireframe cube. A producer
 * calls prepareCubeData, which refuses while a batch is still pending, then addCubeData once per
 * cube, then finishCubeData to raise updateStatus. The next RenderScene splits the staged vertices
 * into DataBlobs of at most MAX_SIZE cubes, uploads them, clears the flag, and flushes each blob
 * against one shared static index buffer. RenderScene also stores the camera's eye, bounding
 * planes, field of view and window width in static fields, and isVisible tests against those
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;

namespace SelraLin
{
    public class DirectRenderer : IDirectContext3DServer
    {

        /// <summary>
        /// One GPU vertex buffer holding up to MAX_SIZE cubes. size is the number of cubes it holds
        /// and buffered marks it as filled in the current upload.
        /// </summary>
        private class DataBlob
        {
            public DataBlob()
            {

            }

            public VertexBuffer vertexBuffer;
            public int size;
            public bool buffered;
        }


        public DirectRenderer()
        {
            // indicies belongs to the instance, so it is always empty here. Cube i's triangles are
            // shifted by i*8 corners, so cube 2's first triangle is 16, 17, 18.
            if (indicies.Count == 0)
            {
                for (int i = 0; i < MAX_SIZE; i++) //MAX_SIZE is the maximum number of cubes to be drawn in a single "flush"
                {
                    for (int j = 0; j < TRIANGLES_PER_CUBE; j++) //there are 12 triangles to make a cube
                    {
                        indicies.Add(new IndexTriangle(cube_elements[(j * 3) + 0] + (i * CORNER_COUNT),
                                                       cube_elements[(j * 3) + 1] + (i * CORNER_COUNT),
                                                       cube_elements[(j * 3) + 2] + (i * CORNER_COUNT)));
                    }
                    
                }
            }
        }

        /// <summary>
        /// Reads the camera state stored by the most recent RenderScene. A sphere is culled when
        /// its centre lies more than 2*radius behind any bounding plane, and it is also rejected
        /// unless it spans more than 20 pixels.
        /// </summary>
        public bool isVisible(XYZ point, double radius)
        {
            //planes[0] View Direction (near Plane)
            //planes[1] View Direction Revered (far plane)
            //planes[2] Top
            //planes[3] bottom
            //planes[4] left
            //planes[5] right

            foreach (Plane p in planes)
            {
                // Every plane's normal points inward, so a negative dot product means the point is
                // outside that plane.
                if ((point - p.Origin).DotProduct(p.Normal) < -(radius * 2))
                {
                    return false;
                }
            }

            double distanceFromEye = point.DistanceTo(eye);
            // Pixel size at that distance. With tan(fov) = 0.5, width 1000 and distance 100 it is
            // 0.1, so radius 3 spans 30 pixels and passes.
            double sizeOfPixelAtDistance = 2 * Math.Tan(fov) / width * distanceFromEye;
            return (radius / sizeOfPixelAtDistance) > 20;
        }

        public bool prepareCubeData()
        {
            // While a finished batch is waiting for RenderScene, the staged data must not be
            // touched, so the caller gets false and should add nothing.
            if (updateStatus)
            {
                return false;
            }
            else
            {
                vertices.Clear();
                newCubeCount = 0;
                return true;
            }
        }

        /// <summary>
        /// Guarded by a lock because both the producer and RenderScene read and write this flag.
        /// </summary>
        public bool updateStatus
        {
            get
            {
                lock (updateLock)
                {
                    return update;
                }
            }
            set
            {
                lock (updateLock)
                {
                    update = value;
                }
            }
        }


        public void finishCubeData()
        {
            refreshBlobs = true;
            // Hands the staged batch to the next RenderScene call.
            updateStatus = true;
            
        }
        /// <summary>
        /// cube_vertices span -0.5..0.5, so each corner is scaled by dx, dy and dz about the centre
        /// (x, y, z). With x = 10 and dx = 2 the corners sit at 9 and 11. Every corner gets the
        /// same opaque colour.
        /// </summary>
        public void addCubeData(ref float x, ref float y, ref float z, ref float dx, ref float dy, ref float dz, ref byte r, ref byte g, ref byte b)
        {
            for (int i = 0; i < CORNER_COUNT; i++)
            {
                XYZ p = new XYZ((cube_vertices[(i * 3) + 0] * dx) + x, (cube_vertices[(i * 3) + 1] * dy) + y, (cube_vertices[(i * 3) + 2] * dz) + z);
                ColorWithTransparency c = new ColorWithTransparency(r, g, b, 255);
                vertices.Add(new VertexPositionColored(p, c));
            }
            newCubeCount++;
           
        }


        public bool CanExecute(View dBView)
        {
            return true;
        }

        public string GetApplicationId()
        {
            return "";
        }

        public Outline GetBoundingBox(View dBView)
        {
            return VPCPointCloudEngine.GetBoundingBox();
        }

        public string GetDescription()
        {
            return "Renders Daltarel Point Clouds";
        }

        public string GetName()
        {
            return "Daltarel Direct Renderer";
        }

        public Guid GetServerId()
        {
            return serverID;
        }

        public ExternalServiceId GetServiceId()
        {

            return ExternalServices.BuiltInExternalServices.DirectContext3DService;
        }

        public string GetSourceId()
        {
            return "";
        }

        public string GetVendorId()
        {
            return "Daltarel";
        }

        public void RenderScene(View dBView, DisplayStyle displayStyle)
        {
            VertexFormat vertFormat = new VertexFormat((VertexFormatBits)(VertexFormatBits.Position | VertexFormatBits.Color));
            EffectInstance oEffects = new EffectInstance((VertexFormatBits)(VertexFormatBits.Position | VertexFormatBits.Color));

            Autodesk.Revit.DB.DirectContext3D.Camera cam = DrawContext.GetCamera();

            // Camera values are divided by M_SCALE, and eye, the plane offsets and the far
            // distance all use that scale.
            eye = cam.EyePosition / SelraLinPlugin.M_SCALE;
            // The side planes are parallel to the view direction, offset by half the view extents,
            // so the planes bound a box rather than an angled frustum.
            XYZ right = cam.UpDirection.CrossProduct(cam.ViewDirection).Normalize();

            double dist = (cam.VerticalExtent / 2) / SelraLinPlugin.M_SCALE;
            double dist2 = (cam.HorizontalExtent / 2) / SelraLinPlugin.M_SCALE;

            Plane nearPlane = Plane.CreateByNormalAndOrigin(cam.ViewDirection, eye);
            Plane farPlane = Plane.CreateByNormalAndOrigin(cam.ViewDirection.Negate(), eye + (cam.FarDistance / SelraLinPlugin.M_SCALE * cam.ViewDirection));
            Plane topPlane = Plane.CreateByNormalAndOrigin(cam.UpDirection.Negate(), eye + (dist * cam.UpDirection));
            Plane bottomPlane = Plane.CreateByNormalAndOrigin(cam.UpDirection, eye - (dist * cam.UpDirection));
            Plane rightPlane = Plane.CreateByNormalAndOrigin(right, eye - (dist2 * right));
            Plane leftPlane = Plane.CreateByNormalAndOrigin(right.Negate(), eye + (dist2 * right));

            planes[0] = nearPlane;
            planes[1] = farPlane;
            planes[2] = topPlane;
            planes[3] = bottomPlane;
            planes[4] = rightPlane;
            planes[5] = leftPlane;

            double farlength = cam.FarDistance / SelraLinPlugin.M_SCALE;
            // fov is the half-angle between the view axis and the horizontal edge of the view at
            // the far distance.
            fov = (float)(Math.Atan((cam.HorizontalExtent / 2) / SelraLinPlugin.M_SCALE / farlength));

            // Built once and shared by every blob and every instance. Each blob's vertices start
            // at index 0, so the same indices for 500 cubes fit any blob.
            if (indexBuffer == null)
            {
                indexBuffer = new IndexBuffer(MAX_SIZE * ELEMENT_COUNT);
                indexBuffer.Map(MAX_SIZE * ELEMENT_COUNT);
                indexBuffer.GetIndexStreamTriangle().AddTriangles(indicies.GetRange(0, MAX_SIZE * TRIANGLES_PER_CUBE));
                indexBuffer.Unmap();
            }
            if (SelraLinPlugin.GetUIView() != null)
            {
                // Window width in pixels for the pixel-size test in isVisible. 1 is used when no
                // UI view is available.
                width = SelraLinPlugin.GetUIView().GetWindowRectangle().Right - SelraLinPlugin.GetUIView().GetWindowRectangle().Left;
            }
            else
            {
                width = 1;
            }
            


            if (updateStatus)
            {
                // One blob per MAX_SIZE cubes, rounded up. 1200 cubes need ceil(2.4) = 3 blobs.
                int bufferCount = (int)Math.Ceiling((double)newCubeCount / (double)MAX_SIZE);
                while (blobs.Count < bufferCount)
                {
                    blobs.Add(new DataBlob());
                }

                // Blobs are never removed, so every one gets a fresh buffer (the old one is
                // disposed) and size 0. Blobs left over from a larger batch then stop the draw loop.
                foreach (DataBlob db in blobs)
                {
                    db.vertexBuffer?.Dispose();
                    db.vertexBuffer = new VertexBuffer(MAX_SIZE * VERTEX_COUNT);
                    db.buffered = false;
                    db.size = 0;
                }

                if (newCubeCount != 0)
                {
                    int position = 0;
                    // Cubes are taken in order. 1200 cubes fill blobs with 500, 500 and 200, and
                    // any further blobs keep size 0.
                    foreach (DataBlob db in blobs)
                    {
                        if (newCubeCount == 0)
                        {
                            break;
                        }

                        if (db.buffered == false)
                        {

                        
    
                            int tempSize = MAX_SIZE;
                            if (newCubeCount < tempSize)
                            {
                                tempSize = newCubeCount;
                            }
                            db.size = tempSize;
                            newCubeCount -= tempSize;

                            db.vertexBuffer.Map(db.size * VERTEX_COUNT);
                            // Cube n's corners sit at vertices[n*8 .. n*8+7], so each blob copies
                            // a contiguous run starting at its first cube.
                            db.vertexBuffer.GetVertexStreamPositionColored().AddVertices(vertices.GetRange(position * CORNER_COUNT, db.size * CORNER_COUNT));
                            db.vertexBuffer.Unmap();
                            db.buffered = true;
                            position += db.size;
                        }
                        else
                        {
                            position += db.size;
                        }
                    }
                }
               
                // Clearing the flag lets prepareCubeData accept the next batch.
                updateStatus = false;
            }

            foreach (DataBlob db in blobs)
            {
                // Blobs are filled from the front, so the first empty one marks the end of this
                // batch.
                if (db.size == 0)
                {
                    break;
                }

                PrimitiveType pt = PrimitiveType.TriangleList;
                // Wireframe reuses the same vertex and index buffers and only changes the
                // primitive type.
                if (displayStyle == DisplayStyle.Wireframe)
                {
                    pt = PrimitiveType.LineList;
                   
                }

                // Per blob this passes 8 vertices, 36 indices and 12 triangles per cube.
                DrawContext.FlushBuffer(db.vertexBuffer, db.size * CORNER_COUNT, indexBuffer, db.size * ELEMENT_COUNT, vertFormat, oEffects, pt, 0, db.size * TRIANGLES_PER_CUBE);
            }
           
        }

        public bool UseInTransparentPass(View dBView)
        {
            return false;
        }

        public bool UsesHandles()
        {
            return false;
        }

        private bool refreshBlobs = false;
        /// <summary>
        /// Kept between frames and never shrunk. RenderScene refills them whenever updateStatus is
        /// set.
        /// </summary>
        private List<DataBlob> blobs = new List<DataBlob>();

        private static IndexBuffer indexBuffer;

        // vertices to give cube geometry
        private static float[] cube_vertices = new float[]{
            -0.5f, -0.5f, 0.5f, //0
            0.5f, -0.5f, 0.5f, //1
            0.5f, 0.5f, 0.5f, //2
            -0.5f, 0.5f, 0.5f, //3
            -0.5f, -0.5f, -0.5f, //4
            0.5f, -0.5f, -0.5f, //5
            0.5f, 0.5f, -0.5f, //6
            -0.5f, 0.5f, -0.5f //7
        };

        // vertices that make up each face of the cube (6 faces) because each face is broken into two triangles, they must be counted twice
        private static int[] cube_elements = new int[]{
            // front
                 0, 1, 2,
                 2, 3, 0,
            // right
                 1, 5, 6,
                 6, 2, 1,
                 // back
                 7, 6, 5,
                 5, 4, 7,
                 // left
                 4, 0, 3,
                 3, 7, 4, 
            // bottom
                 4, 5, 1,
                 1, 0, 4,
            // top
                 3, 2, 6,
                 6, 7, 3
        };

        /// <summary>
        /// Staging list with 8 corner entries per cube. addCubeData appends to it, prepareCubeData
        /// clears it, and RenderScene reads from it.
        /// </summary>
        private List<VertexPositionColored> vertices = new List<VertexPositionColored>();
        private List<IndexTriangle> indicies = new List<IndexTriangle>();


       

        /// <summary>
        /// 12 triangles times 3 indices per cube.
        /// </summary>
        private static readonly int ELEMENT_COUNT = 36;
        private static readonly int CORNER_COUNT = 8;
        private static readonly int VERTEX_COUNT = CORNER_COUNT * 7;
        private static readonly int TRIANGLES_PER_CUBE = 12;

        private Guid serverID = Guid.NewGuid();

        

        /// <summary>
        /// Largest number of cubes in one blob, and therefore in one FlushBuffer call.
        /// </summary>
        private static readonly int MAX_SIZE = 500;

        /// <summary>
        /// Counted up by addCubeData and counted back down to 0 while RenderScene hands cubes to
        /// blobs.
        /// </summary>
        private int newCubeCount = 0;


        private object updateLock = new object();
        private bool update = false;


        /// <summary>
        /// Camera state shared by all instances and overwritten on every RenderScene.
        /// </summary>
        private static float fov = 0;
        private static XYZ eye = new XYZ();
        private static float width = 0;
        private static Plane[] planes = new Plane[6];
    }
}
