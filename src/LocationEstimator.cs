/*
 * Estimates a tag's 3D position from per-anchor samples of anchor position, estimated distance,
 * weight and adjusted RSSI. With three or more anchors, a weighted Levenberg–Marquardt fit
 * starting at the anchors' centroid finds the point whose distances best match the estimates. With
 * fewer, simple fallbacks give no point, the single anchor's position or a weighted average. The
 * manager-facing overload then builds an axis-aligned box from the anchor spheres and widens it to
 * contain the estimate with a margin. It stores the corners as the accuracy estimate and passes
 * the result to SetTagLocation.
 */
using System;
using LocationEngine.Levenbergmarquardt;
using System.Collections.Generic;

namespace LocationEngine
{
    class LocationEstimator
    {
        /// <summary>
        /// One solver serves every call on this instance; EstimateLocationPriv reassigns its
        /// weights, anchor coordinates and distances before each solve.
        /// </summary>
        private levenbergmarquardt lm;
        /// <summary>
        /// Serves both as the number of spatial dimensions and as the minimum anchor count for the
        /// solver.
        /// </summary>
        public const int n_3D = 3;

        public LocationEstimator()
        {
            lm = new levenbergmarquardt();
        }

        /// <summary>
        /// Runs the four numbered steps and records the result in anchor_data_manager before
        /// returning it, so the manager and the caller share the same object.
        /// </summary>
        public LocationEstimate EstimateLocation(AnchorDataManager anchor_data_manager)
        {
            List<AnchorRssiSample> anchors;
            LocationEstimate location_estimate;
            Coordinates[] bounding_box;

            anchors = anchor_data_manager.GetAnchorData();

            // 1) Get coordinates from solver using weighted average
            //    to de-emphasize bad distance estimates.
            location_estimate = this.EstimateLocation(anchors);

            // 2) Get bounding box - cube enclosing all spheres.
            bounding_box = this.BoundingBox(anchors);

            // 3) Make sure the bounding box includes the estimated location
            if (location_estimate.estimated_coordinates != null &&
                bounding_box[0] != null && bounding_box[1] != null)
            {
                // The margin is half of the first anchor's bounding_box_adder; it stays 0 when the
                // list is empty or that sample has no anchor record.
                var bounding_box_adder = 0.0;
                if (anchors.Count > 0 && anchors[0].anchor != null)
                {
                    bounding_box_adder = anchors[0].anchor.bounding_box_adder / 2;
                }

                // Each side is widened only as needed. With estimate x = 5, margin 1 and a box x
                // range of 4.5 to 10, the lower bound moves to 4 and the upper bound stays at 10.
                if (bounding_box[0].x > location_estimate.estimated_coordinates.x - bounding_box_adder)
                {
                    bounding_box[0].x = location_estimate.estimated_coordinates.x - bounding_box_adder;
                }
                if (bounding_box[1].x < location_estimate.estimated_coordinates.x + bounding_box_adder)
                {
                    bounding_box[1].x = location_estimate.estimated_coordinates.x + bounding_box_adder;
                }

                if (bounding_box[0].y > location_estimate.estimated_coordinates.y - bounding_box_adder)
                {
                    bounding_box[0].y = location_estimate.estimated_coordinates.y - bounding_box_adder;
                }
                if (bounding_box[1].y < location_estimate.estimated_coordinates.y + bounding_box_adder)
                {
                    bounding_box[1].y = location_estimate.estimated_coordinates.y + bounding_box_adder;
                }

                if (bounding_box[0].z > location_estimate.estimated_coordinates.z - bounding_box_adder)
                {
                    bounding_box[0].z = location_estimate.estimated_coordinates.z - bounding_box_adder;
                }
                if (bounding_box[1].z < location_estimate.estimated_coordinates.z + bounding_box_adder)
                {
                    bounding_box[1].z = location_estimate.estimated_coordinates.z + bounding_box_adder;
                }
            }

            // 4) Set data for server to process
            location_estimate.accuracy_estimate_1 = bounding_box[0];
            // The corners are stored even when no estimate was found, so the box can be present
            // without coordinates.
            location_estimate.accuracy_estimate_2 = bounding_box[1];

            anchor_data_manager.SetTagLocation(location_estimate);

            return location_estimate;
        }

        /// <summary>
        /// Fewer than three samples go to the fallback. Otherwise the samples are unpacked in list
        /// order, so row i, distance i and weight i all describe the same anchor.
        /// </summary>
        public LocationEstimate EstimateLocation(List<AnchorRssiSample> anchors)
        {
            int n_anchors = anchors.Count;

            if (n_anchors < n_3D)
            {
                return EstimateLocationUnderdetermined(anchors);
            }

            double[,] anchorDataCoordinates = new double[n_anchors, n_3D];
            double[] anchorDataDistances    = new double[n_anchors];
            double[] weights = new double[n_anchors];

            double[] tagCoordinates = null;

            // Load data
            for (int i = 0; i < n_anchors; i++)
            {
                double[] coords = anchors[i].coordinates.getCoordinates();
                anchorDataCoordinates[i, 0] = coords[0];
                anchorDataCoordinates[i, 1] = coords[1];
                anchorDataCoordinates[i, 2] = coords[2];
                anchorDataDistances[i] = anchors[i].estimated_distance;
                weights[i] = anchors[i].weight_factor;
            }

            // On this path a failed solve throws from EstimateLocationPriv instead of returning,
            // so an estimate returned here always has coordinates.
            int info;
            // Solve
            EstimateLocationPriv(anchorDataCoordinates,
                                 anchorDataDistances,
                                 weights,
                                 out tagCoordinates,
                                 out info);

            // If this is a valid solution, convert to class and return it.
            LocationEstimate estimate = new LocationEstimate(new Coordinates(tagCoordinates));
            return estimate;
        }

        // Build an x/y/z cube enclosing all the spheres
        private Coordinates[] BoundingBox(List<AnchorRssiSample> anchors)
        {
            double[] lesser_coordinates = null;
            double[] greater_coordinates = null;
            double minimum_axis_size = -1.0;

            // Counts anchors whose adjusted RSSI is at least -79. If three or more qualify, only
            // those shape the box; otherwise every anchor does.
            int n_good_anchors = 0;

            // This is to support a workaround in the anchor code.
            // First try to make bounding box using spheres from anchors
            // with RSSI > -79.  If fewer than three, fall back to using
            // spheres from all of the anchors.
            foreach (AnchorRssiSample anchor in anchors)
            {
                if (anchor.rssi_adjusted_for_ap_fixed_txpower >= -79)
                {
                    n_good_anchors++;
                }
            }

            foreach (AnchorRssiSample anchor in anchors)
            {
                if (anchor.rssi_adjusted_for_ap_fixed_txpower >= -79 || n_good_anchors < n_3D)
                {
                    // Each anchor contributes a cube around its position whose half-width is its
                    // estimated distance plus its bounding_box_adder. An anchor at x = 10 with
                    // distance 3 and adder 1 spans 6 to 14.
                    double[] lesser_anchor_corner = anchor.coordinates.getCoordinates();
                    double[] greater_anchor_corner = anchor.coordinates.getCoordinates();

                    // The minimum box size comes from the first anchor used, not from the smallest
                    // or largest adder.
                    if (minimum_axis_size == -1.0)
                    {
                        minimum_axis_size = anchor.anchor.bounding_box_adder;
                    }

                    for (int axis = 0; axis < n_3D; axis++)
                    {
                        lesser_anchor_corner[axis] -= anchor.estimated_distance + anchor.anchor.bounding_box_adder;
                        greater_anchor_corner[axis] += anchor.estimated_distance + anchor.anchor.bounding_box_adder;
                    }

                    // The first contributing cube becomes the box.
                    if (lesser_coordinates == null || greater_coordinates == null)
                    {
                        lesser_coordinates = lesser_anchor_corner;
                        greater_coordinates = greater_anchor_corner;
                    }
                    else
                    {
                        // Later cubes narrow the box, axis by axis, to the overlap. A cube lying
                        // wholly below or above the box does not narrow it; instead that side is
                        // pushed out by the anchor's adder.
                        for (int axis = 0; axis < n_3D; axis++)
                        {
                            // Example with a box x range of 0 to 10: a cube from -5 to -1 lies
                            // below, so the lower bound becomes 0 minus the adder. A cube from 4
                            // to 12 overlaps, so the lower bound rises to 4 and the upper bound
                            // stays at 10.
                            if (greater_anchor_corner[axis] <= lesser_coordinates[axis])
                            {
                                lesser_coordinates[axis] -= anchor.anchor.bounding_box_adder;
                            }
                            else if (lesser_anchor_corner[axis] >= greater_coordinates[axis])
                            {
                                greater_coordinates[axis] += anchor.anchor.bounding_box_adder;
                            }
                            else if (lesser_anchor_corner[axis] >= lesser_coordinates[axis])
                            {
                                lesser_coordinates[axis] = lesser_anchor_corner[axis];
                                if (greater_anchor_corner[axis] <= greater_coordinates[axis])
                                {
                                    greater_coordinates[axis] = greater_anchor_corner[axis];
                                }
                            }
                            else if (greater_anchor_corner[axis] <= greater_coordinates[axis])
                            {
                                // This cube starts below the box but ends inside it, so only the
                                // upper bound is pulled in.
                                greater_coordinates[axis] = greater_anchor_corner[axis];
                            }
                        }
                    }
                }
            }

            // Make sure the bounding box isn't too small (error is terrible if anchors are aligned).
            if (lesser_coordinates != null && greater_coordinates != null)
            {
                // Any axis narrower than the first anchor's adder is re-centred to exactly that
                // width: 4 to 4.5 with a minimum of 2 becomes 3.25 to 5.25.
                for (int axis = 0; axis < n_3D; axis++)
                {
                    if (greater_coordinates[axis] - lesser_coordinates[axis] < minimum_axis_size)
                    {
                        double middle_of_cube = (greater_coordinates[axis] + lesser_coordinates[axis]) / 2;
                        greater_coordinates[axis] = middle_of_cube + minimum_axis_size / 2;
                        lesser_coordinates[axis] = middle_of_cube - minimum_axis_size / 2;
                    }
                }
            }

            // Index 0 holds the lower corner and index 1 the upper corner, the order
            // EstimateLocation relies on when widening the box.
            Coordinates[] bounding_box = new Coordinates[2] { new Coordinates(lesser_coordinates), new Coordinates(greater_coordinates) };

            return bounding_box;
        }

        // X/Y/Z estimate used by unit tests
        public void EstimateLocation_Test(double[,] anchorCoordinates,
                                    double[] distances,
                                    double[] weights,
                                    ref double[] tagCoordinates,
                                    int verbose)
        {
            // Delegates to the private solver and discards info; tagCoordinates is replaced by a
            // new array.
            int info;
            EstimateLocationPriv(anchorCoordinates,
                                 distances,
                                 weights,
                                 out tagCoordinates,
                                 out info);
        }

        // X/Y/Z estimate using Levenberg-Marquardt solver
        private void EstimateLocationPriv(double[,] anchorCoordinates,
                                    double[] distances,
                                    double[] weights,
                                    out double[] tagCoordinates,
                                    out int info) // Added for C# version
        {
            // Rows of anchorCoordinates are anchors, and the columns are x, y and z.
            int anchorCount = anchorCoordinates.GetLength(0);
            double[] initialEstimates;

            if (anchorCount < n_3D)
            {
                throw new ArgumentException(
                    String.Format("Need coordinates from at least 3, preferably 4, anchors.  Got coordinates from {0}.",
                    anchorCount), "anchorCoordinates");
            }

            // Solver parameters are indexed from 1, so slot 0 stays unused. Slots 1 to 3 start at
            // the anchor centroid: x values 0, 4 and 8 give an initial x of 4.
            initialEstimates = new double[1 + n_3D]; // ignore [0]
            for (int ax = 0; ax < n_3D; ax++)
            {
                for (int ax_coord_index = 0; ax_coord_index < anchorCount; ax_coord_index++)
                {
                    initialEstimates[ax + 1] += anchorCoordinates[ax_coord_index, ax];
                }
                initialEstimates[ax + 1] /= anchorCount;
            }

            // The given weights are used only when there is exactly one per anchor; any other
            // length falls back to equal weights of 1.0.
            if (anchorCount == weights.Length)
            {
                lm.Weights = weights;
            }
            else
            {
                double[] default_weights = new double[anchorCount];
                for (int anchor = 0; anchor < anchorCount; anchor++)
                {
                    default_weights[anchor] = 1.0;
                }
                lm.Weights = default_weights;
            }

            // tol is passed as all three tolerance arguments, and maxfev is 7.
            double tol = 1.0E-4;
            int maxfev = 7;
            // info starts at Int32.MinValue, so unless the solver writes a non-negative code, the
            // check below treats the call as failed.
            info = Int32.MinValue;

            lm.AnchorCoordinates = anchorCoordinates;
            lm.DistanceMeasured = distances;

            lm.levenbergmarquardtminimize(n_3D, anchorCount, ref initialEstimates, tol, tol, tol, maxfev, ref info);

            // A negative code throws ArgumentException with no message.
            if (info < 0)
            {
                throw new ArgumentException();
            }

            // Copies slots 1 to 3 back into a zero-based x, y, z array.
            tagCoordinates = new double[n_3D];
            for (int i = 0; i < n_3D; i++)
            {
                tagCoordinates[i] = initialEstimates[i + 1];
            }
        }

        /// <summary>
        /// Handles zero, one or two anchors without the solver.
        /// </summary>
        private LocationEstimate EstimateLocationUnderdetermined(List<AnchorRssiSample> anchors)
        {
            LocationEstimate location_estimate;
            int n_anchors;

            n_anchors = anchors.Count;

            // No anchors give an estimate whose coordinates are null.
            if (n_anchors == 0)
            {
                if (ix.DebugLevel >= ix.Verbocity.Full)
                {
                    Console.WriteLine("*** WARNING: EstimateLocation() -- underdetermined system.");
                }
                location_estimate = new LocationEstimate();
            }

            else if (n_anchors == 1)
            {
                if (ix.DebugLevel >= ix.Verbocity.Full)
                {
                    Console.WriteLine("*** WARNING: EstimateLocation() -- One anchor only");
                }
                // A single anchor places the tag at that anchor's position, held in a new
                // Coordinates object.
                Coordinates tag_coords = new Coordinates(anchors[0].coordinates);
                location_estimate = new LocationEstimate(tag_coords);
            }

            else if (n_anchors == 2)
            {
                double x0 = anchors[0].coordinates.x;
                double y0 = anchors[0].coordinates.y;
                double z0 = anchors[0].coordinates.z;
                double w0 = anchors[0].weight_factor;
                double x1 = anchors[1].coordinates.x;
                double y1 = anchors[1].coordinates.y;
                double z1 = anchors[1].coordinates.z;
                double w1 = anchors[1].weight_factor;

                // Two anchors give the weight-normalised average of their positions. Weights 3 and
                // 1 become 0.75 and 0.25, so x values 0 and 8 give x = 2.
                double wtot = w0 + w1;

                // A total weight of zero cannot be normalised, so it yields the empty estimate, as
                // with no anchors.
                if (wtot == 0.0)
                {
                    if (ix.DebugLevel >= ix.Verbocity.Full)
                    {
                        Console.WriteLine("*** WARNING: EstimateLocation() -- Anchor weights 0.");
                    }
                    location_estimate = new LocationEstimate();
                }
                else
                {
                    w0 /= wtot;
                    w1 /= wtot;

                    if (ix.DebugLevel >= ix.Verbocity.Full)
                    {
                        Console.WriteLine("*** WARNING: EstimateLocation() -- Two anchors only.  Weight factors {0:f2} and {1:f2}", w0, w1);
                    }
                    Coordinates tag_coords = new Coordinates((x0 * w0) + (x1 * w1), (y0 * w0) + (y1 * w1), (z0 * w0) + (z1 * w1));
                    location_estimate = new LocationEstimate(tag_coords);
                }
            }

            else
            {
                // Reached only when called with three or more anchors, which EstimateLocation
                // never does.
                throw new ArgumentException(
                    String.Format("Should get exactly data from 0, 1, or 2 anchors, not {0}", n_anchors), "anchors");
            }

            return location_estimate;
        }
    }
}
