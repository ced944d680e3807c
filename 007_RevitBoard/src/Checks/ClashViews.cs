using System;
using RevitBoard.Viewpoints;

namespace RevitBoard.Checks
{
    /// <summary>
    /// Ракурс коллизии = сам результат поиска: маркер = найденный бокс, камера на него.
    /// </summary>
    public static class ClashViews
    {
        /// <summary>Отступ кадра вокруг маркера (ft).</summary>
        const double EdgeMmIn = 1.9685039370078738;

        /// <summary>Маркер коллизии = её бокс с зазором.</summary>
        public static Box MarkerFor(ClashFound f)
        {
            // зазор вокруг коллизии и минимальная толщина плоских
            double pad = 0.13123359580052493;
            // Lengths are in feet. pad 0.1312 ft is 40 mm, and flatKeep 0.1969 ft is 60 mm, so a
            // flat clash still gets a marker at least 60 mm plus two pads thick.
            double flatKeep = 0.19685039370078738;
            var o = f.Center;
            // The marker is axis-aligned and centred on f.Center, with Min and Max relative to
            // Origin.
            double hx = Half(f.Min.X, f.Max.X, pad, flatKeep),
                   hy = Half(f.Min.Y, f.Max.Y, pad, flatKeep),
                   hz = Half(f.Min.Z, f.Max.Z, pad, flatKeep);
            return new Box
            {
                Origin = new Vec(o.X, o.Y, o.Z),
                BasisX = new Vec(1, 0, 0), BasisY = new Vec(0, 1, 0), BasisZ = new Vec(0, 0, 1),
                Min = new Vec(-hx, -hy, -hz), Max = new Vec(hx, hy, hz),
            };
        }

        /// <summary>Сгенерированный ракурс: ортогональная камера сверху-сбоку (30° вниз),
        /// цель — центр коллизии, 8 м до цели; SectionBox вокруг коллизии,
        /// кадр — по маркеру, выделены оба элемента.</summary>
        public static Camera CameraFor(ClashFound f)
        {
            var o = f.Center;
            // The view direction has a downward component of 0.5, which is 30° below horizontal.
            // The horizontal parts are 0.6124 each, so the length is about 1.
            double fx = 0.6124, fy = 0.6124, fz = -0.5;   // норма
            // Up is the world Z axis with its component along Forward removed, which makes it
            // perpendicular to the view direction.
            double upx = -fz * fx, upy = -fz * fy, upz = 1 - fz * fz;
            double un = Math.Sqrt(upx * upx + upy * upy + upz * upz);
            // The section half-width on X and Y is half the clash plus 1.5 m, capped at 3 m. A 2 m
            // wide clash gives 1 + 1.5 = 2.5 m.
            double hx = Half(f.Min.X, f.Max.X), hy = Half(f.Min.Y, f.Max.Y);
            // The distance is 8 m in feet, 26.25 ft. The eye sits that far back along Forward from
            // the centre.
            double dist = 8 * 3.280839895013123;
            var cam = new Camera
            {
                IsPerspective = false,
                Eye = new Vec(o.X - fx * dist, o.Y - fy * dist, o.Z - fz * dist),
                Forward = new Vec(fx, fy, fz),
                Up = new Vec(upx / un, upy / un, upz / un),
                SectionBoxActive = true,
            };
            // по высоте: половина коллизии + 1 м, не больше 2 м
            double hz = Math.Min(6.561679790026246, (f.Max.Z - f.Min.Z) / 2 + 3.280839895013123);
            cam.SectionBox = new Box
            {
                Origin = new Vec(o.X, o.Y, o.Z),
                BasisX = new Vec(1, 0, 0), BasisY = new Vec(0, 1, 0), BasisZ = new Vec(0, 0, 1),
                Min = new Vec(-hx, -hy, -hz), Max = new Vec(hx, hy, hz),
            };
            // The framing is computed from the padded marker, not from the section box. The 1.9685
            // ft edge is 0.6 m.
            cam.DisplayStyle = 4;
            cam.SourceViewName = "Clash check";
            // The camera's Forward and Up are set above, so FitZoom does not return early on them.
            ClashViews.FitZoom(cam, ClashViews.MarkerFor(f), EdgeMmIn);
            cam.Selection.Add(f.A.UniqueId);
            cam.Selection.Add(f.B.UniqueId);
            return cam;
        }

        /// <summary>ZoomMin/ZoomMax — углы кадра вокруг центра маркера по осям right и up,
        /// полуразмер = наибольший полуразмер маркера + отступ. Только для ортогональной камеры.</summary>
        private static void FitZoom(Camera cam, Box marker, double pad)
        {
            // FitZoom leaves the zoom untouched for perspective cameras or incomplete input, so
            // callers keep whatever zoom the camera had.
            if (cam == null || cam.Forward == null || cam.Up == null
                || marker == null || marker.Origin == null || cam.IsPerspective)
                return;
            var o = marker.Origin;
            // The frame is square. Its half-size is the largest marker half-extent plus pad, so
            // the marker fits in any view direction.
            double reach = Math.Max(marker.Max.X - marker.Min.X,
                                    Math.Max(marker.Max.Y - marker.Min.Y, marker.Max.Z - marker.Min.Z)) / 2 + pad;
            var f = cam.Forward; var u = cam.Up;
            double fx = f.X, fy = f.Y, fz = f.Z;
            double ux = u.X, uy = u.Y, uz = u.Z;
            // right = forward × up
            double rx = fy * uz - fz * uy, ry = fz * ux - fx * uz, rz = fx * uy - fy * ux;
            double rn = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            // If Forward and Up are parallel there is no right axis, so the zoom is left as it
            // was.
            if (rn < 1e-9) return;
            rx /= rn; ry /= rn; rz /= rn;
            // центр маркера в мировых координатах
            double tcx = o.X + (marker.Min.X + marker.Max.X) / 2.0,
                   tcy = o.Y + (marker.Min.Y + marker.Max.Y) / 2.0,
                   tcz = o.Z + (marker.Min.Z + marker.Max.Z) / 2.0;
            // The corners lie along right plus up from the marker centre. This assumes Up is a
            // unit vector perpendicular to Forward.
            cam.ZoomMin = new Vec(tcx - reach * (rx + ux), tcy - reach * (ry + uy), tcz - reach * (rz + uz));
            cam.ZoomMax = new Vec(tcx + reach * (rx + ux), tcy + reach * (ry + uy), tcz + reach * (rz + uz));
        }

        /// <summary>Подлёт к коллизии: копия сохранённой камеры (ракурс, сечение, стиль),
        /// кадр — по маркеру. Тугой кадр «под коллизию» = <see cref="Tight"/>.</summary>
        public static Camera Near(ClashIssue c)
        {
            var src = c.Camera;
            // Without a stored camera or a marker origin, the stored camera itself is returned,
            // unchanged and not copied.
            if (src == null || c.Marker?.Origin == null) return src;

            // своя копия, сохранённая камера не меняется
            var cam = new Camera
            {
                IsPerspective = src.IsPerspective,
                Eye = src.Eye,
                Forward = src.Forward,
                Up = src.Up,
                SectionBoxActive = src.SectionBoxActive,
                SectionBox = src.SectionBox,
                CropActive = src.CropActive,
                CropBox = src.CropBox,
                ZoomMin = src.ZoomMin,
                ZoomMax = src.ZoomMax,
                DisplayStyle = src.DisplayStyle,
                DetailLevel = src.DetailLevel,
                SourceViewName = src.SourceViewName,
            };
            ClashViews.FitZoom(cam, c.Marker, EdgeMmIn);
            // Selection is filled after construction because the copy starts with its own
            // selection list.
            cam.Selection.AddRange(src.Selection);
            return cam;
        }

        /// <summary>Тугой кадр: новая камера с тем же ракурсом, SectionBox = маркер + 0.3 м,
        /// кадр — по маркеру.</summary>
        public static Camera Tight(ClashIssue c)
        {
            var src = c.Camera;
            var marker = c.Marker;
            if (src == null || marker?.Origin == null) return src;
            // A pad of 0.9843 ft is 0.3 m. It widens the section box on every side and also serves
            // as the frame edge.
            double pad = 0.9842519685039369;
            var o = marker.Origin;
            // Min and Max stay relative to the marker origin, the same as the marker's own bounds.
            var min = new Vec(marker.Min.X - pad, marker.Min.Y - pad, marker.Min.Z - pad);
            var max = new Vec(marker.Max.X + pad, marker.Max.Y + pad, marker.Max.Z + pad);
            var cam = new Camera
            {
                IsPerspective = src.IsPerspective,
                Eye = src.Eye,
                Forward = src.Forward,
                Up = src.Up,
                SectionBoxActive = true,
                SectionBox = new Box
                {
                    Origin = o,
                    BasisX = new Vec(1, 0, 0), BasisY = new Vec(0, 1, 0), BasisZ = new Vec(0, 0, 1),
                    Min = min, Max = max,
                },
                DisplayStyle = src.DisplayStyle,
                SourceViewName = src.SourceViewName,
            };
            ClashViews.FitZoom(cam, marker, pad);
            cam.Selection.AddRange(src.Selection);
            return cam;
        }

        /// <summary>Полуразмер маркера по оси: половина размера коллизии (не меньше половины
        /// flatKeep) + зазор.</summary>
        static double Half(double lo, double hi, double pad, double flatKeep)
        {
            // For a 20 mm thick clash, the half-size is max(30, 10) + 40 = 70 mm.
            return Math.Max(flatKeep / 2.0, (hi - lo) / 2.0) + pad;
        }

        /// <summary>Полуразмер сечения по оси: половина размера коллизии + 1.5 м, не больше 3 м.</summary>
        internal static double Half(double lo, double hi) { return Math.Min(9.842519685039369, (hi - lo) / 2.0 + 4.921259842519684); }
    }
}
