using System.IO;
using System.Linq;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.Geometry;
using Xunit;

// The plug-in and the stand-in keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PointTools.Tests
{
    public class JobTests
    {
        // NETLOADs the plug-in into a new drawing, runs the script and returns what the command line printed.
        static string Run(string script)
        {
            var output = new StringWriter();
            string dll = typeof(PointToolsApplication).Assembly.Location;
            Program.Run(new StringReader("NETLOAD " + dll + "\n" + script), output, true);
            return output.ToString();
        }

        [Fact]
        public void NetloadInitializesAndSetsTheLoadedFlag()
        {
            string output = Run("!norretia_loaded\n");
            Assert.Contains("Инициализация NET библиотеки PointTools...", output);
            // The variable must evaluate to T after NETLOAD, including any strings the plug-in
            // queued during Initialize, which run before the next prompt.
            Assert.Contains("!norretia_loaded\nT\n", output);
        }

        [Fact]
        public void SelectPointsFromPlinesSelectsThePointsWithinTheDistance()
        {
            // Handles 1 and 2 go to the block table and model space, so the points get 3 to 7 and
            // the polyline 8. With 0.5, the points lying 0, 0.1, 0 and 0.3 off the polyline are
            // picked, and the one 2 away is not.
            string output = Run("POINT 0,0\nPOINT 5,0.1\nPOINT 10,0\nPOINT 5,2\nPOINT -0.3,0\nPLINE 0,0 10,0\n"
                + "net_select_points_from_plines\nALL\nALL\n0.5\nLIST\n");
            Assert.Contains("Найдено 4 точек", output);
            Assert.Contains("3 POINT 0,0,0 (selected)\n4 POINT 5,0.1,0 (selected)\n5 POINT 10,0,0 (selected)\n6 POINT 5,2,0\n"
                + "7 POINT -0.3,0,0 (selected)\n", output);
        }

        [Fact]
        public void SelectPointsFromPlinesMeasuresInPlanAndStrictlyUnderTheDistance()
        {
            // The first point is 0.2 off in plan but 100 above, and the second lies exactly 0.5
            // off, so only the first may be selected.
            string output = Run("POINT 5,0.2,100\nPOINT 5,0.5\nPLINE 0,0 10,0\nnet_select_points_from_plines\nALL\nALL\n0.5\nLIST\n");
            Assert.Contains("3 POINT 5,0.2,100 (selected)\n4 POINT 5,0.5,0\n", output);
        }

        [Fact]
        public void MySubMapsCoordinatesAtOrBeyondTheEndsToTheEndIndexes()
        {
            // The three points give indexes 0 to 2. The finally block empties the static list so
            // later tests start with none.
            foreach (double x in new[] { 0d, 5, 10 })
                PointToolsApplication.PointList.Add(new PointToolsApplication.lp_data { Point3d = new Point3d(x, 0, 0) });
            try
            {
                Assert.Equal(0, PointToolsApplication.my_sub(-1));
                Assert.Equal(0, PointToolsApplication.my_sub(0));
                Assert.Equal(2, PointToolsApplication.my_sub(10));
                Assert.Equal(2, PointToolsApplication.my_sub(11));
            }
            finally
            {
                PointToolsApplication.PointList.Clear();
            }
        }

        [Fact]
        public void SimplifyDropsAPointCloserThanTheSpacingToTheNext()
        {
            // The kept points come back as new entities 6 and 7 right after LIST, so the originals
            // 3 to 5 were erased and 0,0 was dropped, being only 0.3 from the next.
            string output = Run("POINT 0,0\nPOINT 0.3,0\nPOINT 5,0\nnet_points_simpl_min_dist\nALL\n1\nLIST\n");
            Assert.Contains("Было точек: 3, осталось: 2", output);
            Assert.Contains("LIST\n6 POINT 0.3,0,0\n7 POINT 5,0,0\nCommand:", output);
        }

        [Fact]
        public void Test01InsertsThePicketWithItsElevationAndTheScaleOfAnAnnotativeBlock()
        {
            Assert.Contains("INSERT gp_picket 0,0,0 OTMETKA=321654 1:1\n", Run("BLOCK gp_picket ANNOTATIVE OTMETKA\ntest01\nLIST\n"));
            Assert.Contains("INSERT gp_picket 0,0,0 OTMETKA=321654\n", Run("BLOCK gp_picket OTMETKA\ntest01\nLIST\n"));
        }

        [Theory]
        [InlineData("(point3d_erase_double '((0 0 0) (1 2 3) (0 0 0.00005) (1 2 3.1)))", "((0.0 0.0 0.0) (1.0 2.0 3.0) (1.0 2.0 3.1))")]
        [InlineData("(point2d_erase_double '((0 0) (1 1) (0.00005 0)))", "((0.0 0.0) (1.0 1.0))")]
        [InlineData("(net_auditcontr_inters '((0 0) (10 10) (10 0) (0 10)))", "((5.0 5.0))")]
        [InlineData("(Intersection_2d1 '(0 0 0) '(10 10 0) '(10 0 0) '(0 10 0))", "(5.0 5.0)")]
        [InlineData("(Intersection_2d1 '(0 0 0) '(1 1 0) '(10 0 0) '(0 10 0))", "nil")]
        [InlineData("PLINE 0,0 10,0\n(setq e1 (entlast))\nPLINE 0,3 3,7\n(net_inters_objects e1 (entlast))", "(10.0 5.0)")]
        public void LispFunctionReturnsItsList(string script, string expected)
        {
            Assert.Contains(script.Split('\n').Last() + "\n" + expected + "\n", Run(script + "\n"));
        }

        [Fact]
        public void CommandsStopOrAskAgainOnBadInput()
        {
            string points = "POINT 0,0\nPOINT 0.3,0\nPOINT 5,0\n";
            string cancelled = Run(points + "net_points_simpl_min_dist\n^C\nnet_select_points_from_plines\nALL\n^C\n"
                + "net_points_simpl_min_dist\nALL\n^C\nPLINE 0,0 5,0\nnet_select_points_from_plines\nALL\nALL\n^C\nLIST\n");
            // Handles 3 to 6 still hold the original points and polyline, so no cancelled run
            // erased or redrew anything.
            Assert.Contains("LIST\n3 POINT 0,0,0\n4 POINT 0.3,0,0\n5 POINT 5,0,0\n6 LWPOLYLINE", cancelled);
            Assert.DoesNotContain("Найдено", cancelled);

            // The answers 0 and -1 are refused and asked again, then 1 is taken, leaving two of
            // three points.
            string refused = Run(points + "net_points_simpl_min_dist\nALL\n0\n-1\n1\n");
            Assert.Contains("Value must be nonzero.", refused);
            Assert.Contains("Value must be positive.", refused);
            Assert.Contains("Было точек: 3, осталось: 2", refused);

            Assert.Contains("нужный блок ОТСУТСТВУЕТ", Run("test01\n"));
        }
    }
}
