using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BusbarPluginV2_R19_R20_R21.UI;

namespace BusbarPluginV2_R19_R20_R21.Hanger
{
    /// <summary>
    /// Supports v2 hanger JSON (velveren-app): aksesuar/profile/tmp/positions (millimeters in JSON).
    ///
    /// Single type (Left + Right + Pin):
    ///   Profiles add 1 pcs (sit on the plane).
    ///   Left/Right consoles and the tmp are added 1 pcs each.
    ///   tmp: placed at the same (X,Y) as the profile, at the profile top, then moved up
    ///   by its own 'Depth' parameter.
    ///   Console Z is measured from the Reference Level, same as v1 (direct
    ///   relationship with the measured points from the panel Excel file).
    /// H type (Horizontal present):
    ///   The profile is added 2 pcs; the tmp is placed as 2 pcs at
    ///   the same spacing. Horizontal consoles are placed between the two profiles,
    ///   and the profile spacing follows the horizontal console length.
    ///   Left consoles go on the left profile, right consoles on the right profile.
    ///
    /// Every consolidated item is placed as its own instance. Length is measured
    /// in millimeters in JSON; Revit feet are passed as length parameters.
    /// </summary>
    public class HangerPlacer
    {
        /// <summary>
        /// 1 ft is 304.8 mm, so every JSON millimeter value is multiplied by this, e.g. 3000 mm →
        /// 9.843 ft.
        /// </summary>
        private const double MM_TO_FT = 1.0 / 304.8;
        private readonly Document _doc;

        // Every element of one placed hanger gets the same group id.
        private const string SupportSystemGroupParam = "Support System Group";
        /// <summary>
        /// Set once per Place call before the transaction. It is empty until the first Place, and
        /// SetSupportSystemGroup writes nothing while it is empty.
        /// </summary>
        private string _groupId;

        public HangerPlacer(Document doc) { _doc = doc; }

        private static string NewGroupId()
        {
            // The "N" format gives 32 hex digits without dashes. Only the first 12 are kept,
            // upper-cased, so each group id is a 12-character string of 0-9 and A-F.
            return Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }

        private void SetSupportSystemGroup(FamilyInstance inst)
        {
            if (inst == null || string.IsNullOrEmpty(_groupId)) return;
            Parameter p = inst.LookupParameter(SupportSystemGroupParam);
            // Only a writable string parameter is set. A family without it is still placed, just
            // without a group id.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
            try { p.Set(_groupId); }
            catch (Exception) { /* parameter failure; does not block placement */ }
        }

        public void Place(HangerRevitDto data, XYZ origin)
        {
            if (data.Profile == null)
            {
                VELVERENDialog.ShowError("The 'profile' field was not found in the JSON.", "Hanger Error");
                return;
            }

            // Profile length (mm) comes from the profile height.
            // tmp goes on top of the first profile.
            double profileFt = (data.Profile.Height) * MM_TO_FT;
            // Family takes precedence over Name. The tmp name is null when the JSON has no tmp,
            // and null names are filtered out below.
            string profileName = string.IsNullOrEmpty(data.Profile.Family) ? data.Profile.Name : data.Profile.Family;
            string tmpName = !string.IsNullOrEmpty(data.Tmp?.Family) ? data.Tmp.Family : data.Tmp?.Name;

            var left  = ValidItems(data.Positions?.Left);
            var right = ValidItems(data.Positions?.Right);
            var horizontal = ValidItems(data.Positions?.Horizontal);
            // Only named horizontal entries count, because ValidItems drops nameless ones. A
            // single named horizontal switches the whole hanger to H type.
            bool isHType = horizontal.Count > 0;

            // Reference: the highest item top (Y + Height) of all consoles, 0 when there are none.
            double refY = left.Concat(right).Concat(horizontal)
                .Select(c => (double)(c.Y + c.Height))
                .DefaultIfEmpty(0)
                .Max();

            // Pre-load every needed family that is not on disk; a family that is still
            // missing is listed and the hanger is not placed.
            var allFamiliesNeeded = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(profileName, null),
                new KeyValuePair<string, string>(tmpName, null),
            };
            // Consoles carry their Direction so the resolver can pick a direction-specific file.
            // Profile and tmp resolve with no direction.
            allFamiliesNeeded.AddRange(left.Concat(right).Concat(horizontal)
                .Select(c => new KeyValuePair<string, string>(FamilyOf(c), c.Direction)));
            // Drops empty names, e.g. the tmp entry when the JSON has no tmp.
            allFamiliesNeeded = allFamiliesNeeded
                .Where(f => !string.IsNullOrWhiteSpace(f.Key))
                .ToList();
            // Downloads run before the transaction starts, so the model is untouched until every
            // needed file has been tried.
            HangerFamilyResolver.EnsureManyOnDisk(allFamiliesNeeded);
            // Case-insensitive Distinct lists a family once even when several consoles or
            // directions need it.
            var missing = allFamiliesNeeded
                .Where(f => !HangerFamilyResolver.IsAvailable(f.Key, f.Value))
                .Select(f => f.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // All or nothing: one missing family stops the whole hanger.
            if (missing.Count > 0)
            {
                VELVERENDialog.ShowWarning(
                    $"This hanger design is not supported yet.\n\nThe following products are not available and could not be downloaded:\n{string.Join("\n", missing.Select(u => "   • " + u))}\n\nNothing has been placed. Please contact VELVEREN if you need these products.",
                    "Hanger");
                return;
            }

            // One call = one hanger = one group.
            _groupId = NewGroupId();

            // Everything of one hanger is in one transaction, so one undo removes it. If an
            // exception escapes before Commit, disposing the transaction rolls it back.
            using (Transaction trans = new Transaction(_doc, "Place Hanger"))
            {
                trans.Start();

                if (!isHType)
                {
                    PlaceSingleType(origin, profileFt, profileName, tmpName, left, right, data.Profile.Width, refY);
                }
                else
                {
                    PlaceHType(data, origin, profileFt, profileName, tmpName, left, right, horizontal, refY);
                }

                trans.Commit();
            }
        }

        // ---------------- Single type ----------------

        /// <summary>
        /// Both hanger sides are placed with PRECISE coordinates, with the profile as the reference
        /// (v1 PlaceSingleType logic):
        ///   - Left/Right consoles are centered in X and Y with the profile (as in v1), with the
        ///     surface facing the profile.
        ///   - Z is the top edge distance from the Reference Level, measured from v1 (same
        ///     mm→ft conversion), relative to the profile's known level. Stacking
        ///     items on top of each other is accumulated by measuring each family's real height.
        /// </summary>
        private void PlaceSingleType(XYZ origin, double profileFt, string profileName, string tmpName,
            List<CoordDto> left, List<CoordDto> right, int profileWidthMm, double refY)
        {
            // Profile — 1pcs
            FamilyInstance profile = PlaceFamily(profileName, origin, profileFt, rotate180: false);
            // Regenerate so the new instance's Width and Depth can be read.
            _doc.Regenerate();

            // The rail width center/depth center is the side console reference.
            // Width is used when available; if not, it is half of the rail width measured from the model (legacy).
            double halfWidthFt = profileWidthMm > 0
                ? profileWidthMm * MM_TO_FT / 2.0
                : (profile != null ? GetParamFt(profile, "Width") / 2.0 : 0);
            // Half the depth is only used to set KT/TS consoles in front of or behind the profile.
            double halfDepthFt = profile != null ? GetParamFt(profile, "Depth") / 2.0 : 0;

            PlaceSideConsoles(left, origin, profileFt, refY, halfWidthFt, halfDepthFt, isLeft: true);
            PlaceSideConsoles(right, origin, profileFt, refY, halfWidthFt, halfDepthFt, isLeft: false);

            PlaceTmp(tmpName, origin, profileFt);
        }

        /// <summary>
        /// v1's side consoles, placed in a Z-column from the top item, facing the profile
        /// surface. KT/TS console families are placed through PlaceConsoleY; the others are stacked
        /// (as in v1: ordered by Y + Height descending, sequential).
        /// </summary>
        private void PlaceSideConsoles(List<CoordDto> items, XYZ origin, double profileFt, double refY,
            double halfWidthFt, double halfDepthFt, bool isLeft)
        {
            // Non-KT/TS consoles are stacked upward from the origin in order of descending top (Y
            // + Height). Their JSON Y sets only the order, not the elevation.
            var ordered = items.OrderByDescending(c => c.Y + c.Height).ToList();
            // Running height, in feet, of the consoles already stacked on this side.
            double zOffsetFt = 0;
            foreach (var c in ordered)
            {
                if (IsYAxisConsole(c))
                {
                    double itemTopMm = c.Y + c.Height;
                    // KT/TS consoles take their elevation from the JSON and stay out of the stack.
                    double zOnProf = YtoZ(itemTopMm, refY, profileFt);
                    PlaceConsoleY(c, origin, halfDepthFt, zOnProf, isLeft);
                    // console's vertical height doesn't add to the accumulation.
                    continue;
                }

                var familyName = FamilyOf(c);
                var inst = PlaceFamily(familyName,
                    new XYZ(isLeft ? origin.X - halfWidthFt : origin.X + halfWidthFt, // right next to the rail edge
                            origin.Y,
                            origin.Z + zOffsetFt),
                    lengthFt: AdjustedWidthFt(c, true),
                    rotate180: isLeft,
                    bottomZ: origin.Z + zOffsetFt,
                    direction: c.Direction);
                if (inst != null)
                {
                    // Regenerate so the bounding box includes the new length and the bottom
                    // alignment.
                    _doc.Regenerate();
                    BoundingBoxXYZ bb = inst.get_BoundingBox(null);
                    // An instance without a bounding box adds no height, so the next console
                    // starts at the same Z.
                    if (bb != null) zOffsetFt += (bb.Max.Z - bb.Min.Z);
                }
            }
        }

        // ---------------- H type ----------------

        /// <summary>
        /// A probe profile is placed to read its width and depth, then deleted. The Horizontal
        /// consoles are placed centered on the origin; the first one's length ('L' plus twice
        /// 'VELVEREN_AA_Thickness', or its bounding box) plus the profile width gives the profile spacing.
        /// Two profiles are placed at that spacing; left consoles go on the left profile and right
        /// consoles on the right profile, KT/TS consoles through PlaceConsoleY.
        /// </summary>
        private void PlaceHType(HangerRevitDto data, XYZ origin, double profileFt, string profileName,
            string tmpName, List<CoordDto> left, List<CoordDto> right, List<CoordDto> horizontal, double refY)
        {
            // --- Profile parameters: width and center depth (Depth/2) from a probe instance ---
            FamilyInstance profileProbe = PlaceFamily(profileName, origin, profileFt, rotate180: false);
            _doc.Regenerate();
            double profileWidthFt = profileProbe != null ? GetParamFt(profileProbe, "Width") : 0;
            double halfDepthFt = profileProbe != null ? GetParamFt(profileProbe, "Depth") / 2.0 : 0;
            double hHalfWidth = profileWidthFt / 2.0;
            // The probe is only needed for Width and Depth. It is deleted inside the same
            // transaction, so just the two real profiles remain.
            if (profileProbe != null) _doc.Delete(profileProbe.Id);

            // --- Horizontal at each Y level; the first placed one gives the console span. ---
            double consoleInsetFt = 0;
            // Only the first horizontal that actually places sets the span; later ones are placed
            // but not measured. If none place, the span stays 0 and both profiles land at
            // origin.X.
            bool measured = false;

            foreach (var c in horizontal)
            {
                double itemTopMm = c.Y + c.Height;
                double zOnProf = YtoZ(itemTopMm, refY, profileFt);
                var inst = PlaceFamily(FamilyOf(c), new XYZ(origin.X, origin.Y, origin.Z + zOnProf),
                                       lengthFt: AdjustedWidthFt(c, true),
                                       rotate180: false, bottomZ: origin.Z + zOnProf, centerX: origin.X,
                                       direction: c.Direction);
                if (measured || inst == null) continue;

                _doc.Regenerate();
                measured = true; 

                double consoleLength = 0;
                double borderDepth = 0;
                
                var lParam = inst.LookupParameter("L");
                if (lParam != null && lParam.StorageType == StorageType.Double)
                {
                    // AsDouble returns internal units, i.e. feet.
                    consoleLength = lParam.AsDouble(); 
                }
                
                var thParam = inst.LookupParameter("VELVEREN_AA_Thickness");
                if (thParam != null && thParam.StorageType == StorageType.Double)
                {
                    borderDepth = thParam.AsDouble(); 
                }
                
                // Example: L = 1.000 ft and thickness 0.010 ft give 1.020 ft. Adding a 100 mm
                // profile width (0.328 ft) gives 1.348 ft.
                if (consoleLength > 0 )
                {
                    // Profile outer edge to Profile outer edge distance.
                    consoleInsetFt = consoleLength + (2 * borderDepth);
                }
                else
                {
                    // Fallback takes the larger of the X and Y extents, so it works whichever way
                    // the console is oriented. With no bounding box, the requested length is used.
                    BoundingBoxXYZ bb = inst.get_BoundingBox(null);
                    consoleInsetFt = bb != null
                        ? Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y)
                        : AdjustedWidthFt(c, true);
                }
                
                // profile length is set as 'edge2edge'
                if(data.Profile != null)
                {
                    // data.Profile is non-null here because Place returns earlier otherwise.
                    consoleInsetFt += data.Profile.Width * MM_TO_FT;
                }
            }
            
            // Profile centers sit at ±half the span. With the 1.348 ft example they sit at ±0.674
            // ft, leaving L + 2 × thickness between their inner faces.
            double halfSpan = consoleInsetFt / 2.0;
            var leftPos  = new XYZ(origin.X - halfSpan, origin.Y, origin.Z);
            var rightPos = new XYZ(origin.X + halfSpan, origin.Y, origin.Z);

            // Profile — 2pcs (left and right)
            PlaceFamily(profileName, leftPos, profileFt, rotate180: false);
            PlaceFamily(profileName, rightPos, profileFt, rotate180: false);

            // Left/right consoles: KT/TS families go through PlaceConsoleY; the others are
            // placed next to the rail edge.
            foreach (var c in left)
            {
                // Unlike the single type, H-type side consoles are not stacked; each takes its
                // JSON elevation. Left ones sit on the outer face of the left profile, turned 180
                // degrees.
                double itemTopMm = c.Y + c.Height;
                double zOnProf = YtoZ(itemTopMm, refY, profileFt);
                if (IsYAxisConsole(c))
                    PlaceConsoleY(c, leftPos, halfDepthFt, zOnProf, front: true);
                else
                    PlaceFamily(FamilyOf(c), new XYZ(leftPos.X - hHalfWidth, origin.Y, origin.Z + zOnProf),
                                lengthFt: AdjustedWidthFt(c, true), rotate180: true, bottomZ: origin.Z + zOnProf,
                                direction: c.Direction);
            }
            foreach (var c in right)
            {
                double itemTopMm = c.Y + c.Height;
                // Right consoles sit on the outer face of the right profile, unrotated.
                double zOnProf = YtoZ(itemTopMm, refY, profileFt);
                if (IsYAxisConsole(c))
                    PlaceConsoleY(c, rightPos, halfDepthFt, zOnProf, front: false);
                else
                    PlaceFamily(FamilyOf(c), new XYZ(rightPos.X + hHalfWidth, origin.Y, origin.Z + zOnProf),
                                lengthFt: AdjustedWidthFt(c, true), rotate180: false, bottomZ: origin.Z + zOnProf,
                                direction: c.Direction);
            }

            // Tmp — 2pcs.
            PlaceTmp(tmpName, leftPos, profileFt);
            PlaceTmp(tmpName, rightPos, profileFt);
        }

        // ---------------- tmp helper ----------------

        /// <summary>
        /// TMP — placed at the profile top, then moved up by its own 'Depth' parameter.
        /// </summary>
        private void PlaceTmp(string tmpName, XYZ profileOrigin, double profileFt)
        {
            if (string.IsNullOrEmpty(tmpName)) return;

            // Length 0 keeps the family's own length. No bottomZ is given, so the family origin
            // sits exactly at the profile top.
            var inst = PlaceFamily(tmpName, new XYZ(profileOrigin.X, profileOrigin.Y, profileOrigin.Z + profileFt),
                                   lengthFt: 0, rotate180: false);
            if (inst == null) return;

            // Regenerate before reading Depth from the new instance.
            _doc.Regenerate();
            double tmpBodyHeightFt = GetParamFt(inst, "Depth");
            // A zero or missing Depth leaves the tmp at the profile top.
            if (tmpBodyHeightFt > 0)
                ElementTransformUtils.MoveElement(_doc, inst.Id, new XYZ(0, 0, tmpBodyHeightFt));
        }

        // ---------------- Helper methods ----------------

        private static string FamilyOf(CoordDto c) =>
            !string.IsNullOrEmpty(c?.Family) ? c.Family : c?.Name;

        /// <summary>
        /// A null list becomes an empty list, so callers never see null.
        /// </summary>
        private static List<CoordDto> ValidItems(List<CoordDto> list) =>
            list?.Where(c => !string.IsNullOrEmpty(c.Name)).ToList() ?? new List<CoordDto>();

        /// <summary>
        /// v1 logic: only nameless entries with a non-zero Y are taken into account.
        /// </summary>
        private static double? SentinelY(List<CoordDto> list, bool max)
        {
            if (list == null) return null;
            // Nameless entries with Y = 0 are ignored. When none remain the result is null, not 0.
            var filtered = list.Where(s => string.IsNullOrEmpty(s.Name) && s.Y != 0).ToList();
            if (filtered.Count == 0) return null;
            return max ? filtered.Max(s => (double)s.Y) : filtered.Min(s => (double)s.Y);
        }

        /// <summary>
        /// Family is AA Length by default. For UDYB, the family length is reduced by 78mm.
        /// When snapping is requested and the length is at least 100mm, it is rounded
        /// to a multiple of 100mm: below 50 down, above 50 up, at exactly 50 it stays unrounded.
        /// Result in feet.
        /// </summary>
        private static double AdjustedWidthFt(CoordDto item, bool snapTo100 = false)
        {
            double mm = item.Width;
            // Checked on Name, not Family, case-insensitively. Example: UDYB with Width 1278 →
            // 1200 mm.
            if (!string.IsNullOrEmpty(item.Name) && item.Name.ToUpperInvariant().Contains("UDYB"))
                mm -= 78.0;
            // Lengths under 100 mm are never snapped, e.g. 80 stays 80.
            if (snapTo100 && mm >= 100.0)
                mm = SnapTo100(mm);
            return mm * MM_TO_FT;
        }

        private static double SnapTo100(double mm)
        {
            // Examples: 1234 → 1200, 1260 → 1300, 1250 stays 1250, 1200 stays 1200.
            double floor100 = Math.Floor(mm / 100.0) * 100.0;
            double rem = mm - floor100;
            if (rem == 0) return mm;
            if (rem < 50) return floor100;
            if (rem == 50) return mm;
            return floor100 + 100.0;
        }


        /// <summary>
        /// A Y-direction console family (any *_KT/*_TS family, or a name starting with "KT " / "TS ").
        /// </summary>
        private static bool IsYAxisConsole(CoordDto item)
        {
            // The family suffix is tried first. The name prefix needs the trailing space, so
            // "KTX…" does not match.
            var fam = (item?.Family ?? "").ToUpperInvariant();
            if (fam.EndsWith("_KT") || fam.EndsWith("_TS")) return true;
            var name = (item?.Name ?? "").ToUpperInvariant().TrimStart();
            return name.StartsWith("KT ") || name.StartsWith("TS ");
        }

        /// <summary>
        /// Y-direction console: placed in front of or behind the profile center by half the
        /// profile depth, with its bottom at the given elevation, then rotated about the
        /// vertical axis through the placement point (+90 degrees front, -90 degrees back).
        /// </summary>
        private FamilyInstance PlaceConsoleY(CoordDto item, XYZ origin, double halfDepthFt,
                                             double zFt, bool front)
        {
            // front is the isLeft flag from the callers. Left-side KT/TS consoles go to −Y,
            // right-side ones to +Y. Their length is not snapped to 100 mm.
            double offset = front ? -halfDepthFt : +halfDepthFt;
            var loc = new XYZ(origin.X, origin.Y + offset, origin.Z + zFt);
            var inst = PlaceFamily(FamilyOf(item), loc, AdjustedWidthFt(item), rotate180: false,
                                   bottomZ: origin.Z + zFt, direction: item.Direction);
            if (inst != null)
            {
                // Rotate from family-X to the Y axis (vertical axis through the point):
                // +90 at the front, -90 at the back.
                double rot = front ? Math.PI / 2.0 : -Math.PI / 2.0;
                // The axis passes through the insertion point, so the console turns in place. Its
                // bottom Z, already set by PlaceFamily, is unchanged.
                Line axis = Line.CreateUnbound(loc, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(_doc, inst.Id, axis, rot);
            }
            return inst;
        }

        /// <summary>
        /// Reads Length-like parameters, including prefixed type parameters:
        /// VELVEREN_AA_Length/VELVEREN_BR_Length or TS-family Length... 'Width'
        /// can also be requested (usable for vertical measurement in a console family).
        /// </summary>
        private double GetParamFt(FamilyInstance inst, string paramName)
        {
            // Search instance first, then type — lengths may be on the type in this family.
            Element symbol = _doc.GetElement(inst.GetTypeId());
            // For each candidate name, the instance is tried before the type. "Width" tries Width,
            // VELVEREN_AA_Width, VELVEREN_BR_Width and VELVEREN_Width in that order.
            foreach (string candidate in new[] { paramName, "VELVEREN_AA_" + paramName, "VELVEREN_BR_" + paramName, "VELVEREN_" + paramName })
            {
                Parameter inP = inst.LookupParameter(candidate);
                if (inP != null && inP.StorageType == StorageType.Double) return inP.AsDouble();
                Parameter typP = symbol?.LookupParameter(candidate);
                if (typP != null && typP.StorageType == StorageType.Double) return typP.AsDouble();
            }
            // Fallback is a case-insensitive substring match on instance parameters only, and the
            // first match wins. Returning 0 means not found, which callers treat as absent.
            string lower = paramName.ToLowerInvariant();
            foreach (Parameter p in inst.Parameters)
            {
                if (p == null || p.StorageType != StorageType.Double) continue;
                if ((p.Definition?.Name ?? "").ToLowerInvariant().Contains(lower)) return p.AsDouble();
            }
            return 0;
        }

        /// <summary>
        /// Maps an item's top (mm) onto an elevation above the profile origin:
        /// Z = (refY - itemBottom) in feet, clamped between 0 and profileFt.
        /// </summary>
        private static double YtoZ(double itemBottom, double refBottom, double profileFt)
        {
            // Example: refY 2000 and item top 1500 give 500 mm → 1.640 ft. Results above the
            // profile length are clamped to it, and items above refY give 0.
            double zMm = (refBottom - itemBottom) * MM_TO_FT;
            return Math.Max(0, Math.Min(profileFt, zMm));
        }

        /// <summary>Length parameter names tried in order (Family Types length parameter name may differ).</summary>
        private static readonly string[] LengthParamNames =
            { "Length", "VELVEREN_AA_Length", "VELVEREN_BR_Length", "VELVEREN_Length", "Uzunluk" };

        private static void SetLengthParameter(FamilyInstance inst, double lengthFt)
        {
            // Length value is in feet for double parameters.
            foreach (string name in LengthParamNames)
            {
                // Only the first writable double parameter in this list is set.
                Parameter p = inst.LookupParameter(name);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                {
                    p.Set(lengthFt);
                    return;
                }
            }
            // Fallback is a case-insensitive substring match. If nothing matches, the family keeps
            // its default length without any warning.
            foreach (Parameter p in inst.Parameters)
            {
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                string pn = (p.Definition?.Name ?? "").ToLowerInvariant();
                if (pn.Contains("length") || pn.Contains("uzunluk")) { p.Set(lengthFt); return; }
            }
        }

        /// <summary>
        /// Places the family; also performs the type activation step and
        /// sets the length parameter if a length is given (0 = keep the family's
        /// default length). If bottomZ is NOT NaN, the bounding box bottom is moved
        /// to that Z value (family origin may be anything); if centerX is NOT NaN,
        /// the bounding box center's X is moved to centerX.
        /// </summary>
        private FamilyInstance PlaceFamily(string name, XYZ location, double lengthFt, bool rotate180,
                                           double bottomZ = double.NaN, double centerX = double.NaN,
                                           string direction = null)
        {
            var symbol = GetOrLoadSymbol(name, direction);
            if (symbol == null)
            {
                VELVERENDialog.ShowWarning($"'{name}' is not supported yet — the family could not be loaded.\n\nLocal folder: {FamilyFolder()}", "Hanger");
                // Callers skip a null instance, so the rest of the hanger is still placed.
                return null; // placement continues
            }
            // Revit requires an active symbol before NewFamilyInstance can use it.
            if (!symbol.IsActive) { symbol.Activate(); _doc.Regenerate(); }

            var inst = _doc.Create.NewFamilyInstance(location, symbol, StructuralType.NonStructural);

            // The group id is written right after creation, so even a part whose later length or
            // move steps change nothing still carries it.
            SetSupportSystemGroup(inst);

            // Length is set before rotating and measuring, so the bounding box below reflects the
            // final size.
            if (lengthFt > 0)
                SetLengthParameter(inst, lengthFt);

            if (rotate180)
            {
                Line axis = Line.CreateUnbound(location, XYZ.BasisZ);
                ElementTransformUtils.RotateElement(_doc, inst.Id, axis, Math.PI);
            }

            if (!double.IsNaN(bottomZ) || !double.IsNaN(centerX))
            {
                // Regenerate so the bounding box includes the new length and rotation.
                _doc.Regenerate();
                BoundingBoxXYZ bb = inst.get_BoundingBox(null);
                if (bb != null)
                {
                    double dz = double.IsNaN(bottomZ) ? 0 : bottomZ - bb.Min.Z;
                    // Only X and Z are corrected; Y always stays at the given location.
                    double dx = double.IsNaN(centerX) ? 0 : centerX - (bb.Min.X + bb.Max.X) / 2.0;
                    // Tiny differences are skipped to avoid no-op moves.
                    if (Math.Abs(dx) > 1e-9 || Math.Abs(dz) > 1e-9)
                        ElementTransformUtils.MoveElement(_doc, inst.Id, new XYZ(dx, 0, dz));
                }
            }

            return inst;
        }

        private FamilySymbol GetOrLoadSymbol(string familyName, string direction = null)
        {
            string rfaPath = HangerFamilyResolver.ResolveRfaPath(familyName, direction);
            if (string.IsNullOrEmpty(rfaPath)) return null;

            if (!File.Exists(rfaPath))
            {
                // After a successful download the path is resolved again before loading.
                if (!HangerFamilyResolver.EnsureOnDisk(familyName, direction, out _)) return null;

                rfaPath = HangerFamilyResolver.ResolveRfaPath(familyName, direction);
                if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath)) return null;
            }

            // REFERENCE.rfa -> "REFERENCE" may be an in-revit family name; if it already exists, do not overwrite it but reuse it.
            string resolvedName = Path.GetFileNameWithoutExtension(rfaPath);

            // Matching is case-insensitive on either the file name or the requested name. A family
            // already in the project is reused instead of being reloaded.
            Family fam = new FilteredElementCollector(_doc).OfClass(typeof(Family))
                .Cast<Family>().FirstOrDefault(f =>
                    string.Equals(f.Name, resolvedName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
            if (fam != null)
            {
                // Only the first type of the family is ever used.
                var existingId = fam.GetFamilySymbolIds().FirstOrDefault();
                if (existingId != null && existingId != ElementId.InvalidElementId)
                    return _doc.GetElement(existingId) as FamilySymbol;
            }

            if (!_doc.LoadFamily(rfaPath, out Family loaded) || loaded == null) return null;
            var sid = loaded.GetFamilySymbolIds().FirstOrDefault();
            return sid != null && sid != ElementId.InvalidElementId
                ? _doc.GetElement(sid) as FamilySymbol
                : null;
        }

        private static string FamilyFolder()
        {
            return HangerFamilyResolver.FamilyFolder;
        }
    }
}
