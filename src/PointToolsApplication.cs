using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;

namespace PointTools
{
    public class PointToolsApplication : IExtensionApplication
    {
        public static List<lp_data> PointList = new List<lp_data>(); //сам список

        public struct lp_data
        {
            private ObjectId _ObjectId;
            private Point3d _point;

            public ObjectId ObjectId
            {
                get { return _ObjectId; }
                set { _ObjectId = value; }
            }

            public Point3d Point3d
            {
                get { return _point; }
                set { _point = value; }
            }
        }

        /// <summary>
        /// Repeats the prompt until the selection is OK. Cancel returns null, and callers must
        /// check for it.
        /// </summary>
        static public SelectionSet sel_obj(string msg, string type)
        {
            SelectionSet ss = null;
            bool fl = true;
            while (fl)
            {
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; //редактор
                // The filter matches on the DXF entity type name, such as POINT or LWPOLYLINE.
                TypedValue[] tvs = new TypedValue[1] { new TypedValue((int)DxfCode.Start, type) }; //фильтр по типу объекта
                SelectionFilter selFilter = new SelectionFilter(tvs); //создаем фильтр
                PromptSelectionOptions options1 = new PromptSelectionOptions(); //создаем опции для выбора
                options1.MessageForAdding = msg; //сообщение пользователю
                PromptSelectionResult result = ed.GetSelection(options1, selFilter); //запрашиваем выбор объектов

                if (result.Status == PromptStatus.OK) //если пользваотель нажал ОК
                {
                    ss = result.Value;  // выбранные объекты
                    fl = false; //выходим из цикла
                }

                if (result.Status == PromptStatus.Cancel) return null; //если нажал Escape
            }

            // подготовительная часть закончена, на выходе имее ss со списком объектов !!!
            return ss;
        }
       
        //------------------------------------- поиск точек полилиний, ближайших к выбранным точкам ---------------------------------------------------
        [CommandMethod("net_select_points_from_plines")]
        public static void net_select_points_from_plines()
        {
            SelectionSet ss0 = null; SelectionSet ss1 = null;
            List<ObjectId> OId = new List<ObjectId>();
            ss0 = sel_obj("\nУкажите точки: ", "POINT"); if (ss0 == null) return;
            ss1 = sel_obj("\nУкажите полилинии: ", "LWPOLYLINE"); if (ss1 == null) return;

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; //редактор
            PromptDoubleOptions opt = new PromptDoubleOptions("Укажите расстояние для захвата: "); //создаем опции 
            opt.AllowNegative = false;       //запрещаем ввод отрицательных чисел
            opt.AllowNone = false;           //запрещаем ввод по умолчанию (Enter)
            opt.AllowZero = false;           //запрещаем ввод нуля
            PromptDoubleResult res = ed.GetDouble(opt); //запрашиваем число
            if (res.Status != PromptStatus.OK) return; //если нажал Escape
            double error = res.Value; //расстояние захвата

            DateTime start_time = DateTime.Now;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; //доступ к документу
            Database db = doc.Database; //BD активного документа 
            using (Transaction tr1 = db.TransactionManager.StartTransaction()) //открываем транзакцию
            {
                
                foreach (ObjectId id in ss0.GetObjectIds()) //перебираем id объектов из выбора
                {
                    DBPoint dbp_p = tr1.GetObject(id, OpenMode.ForRead) as DBPoint; //создаем точку из объекта DBPoint
                    // Z is dropped so the capture distance is measured in plan only.
                    Point3d p1 = new Point3d(dbp_p.Position.X, dbp_p.Position.Y, 0); //точка для поиска, без Z координаты
                    lp_data lp1 = new lp_data();
                    lp1.ObjectId = id;      //id точки для записи в список, который подлежит сортировке
                    lp1.Point3d = p1;       //координаты точки
                    PointList.Add(lp1);      // создаем точки, заполняем список точек
                }
                // my_sub bisects on X, so the list must be sorted before any polyline is
                // processed.
                sel_sort(ref PointList); //сортировка списка точек

                //перебираем выбранные полилинии
                foreach (ObjectId id in ss1.GetObjectIds()) //перебираем id объектов из выбора
                {   // получаем полилинию
                    Polyline polyline = tr1.GetObject(id, OpenMode.ForRead) as Polyline;
                    //границы поиска по X
                    int point_start_index = my_sub(polyline.Bounds.Value.MinPoint.X - error); 
                    int point_index_stop = my_sub(polyline.Bounds.Value.MaxPoint.X + error);

                    // Both bounds are inclusive, so a polyline whose extent maps to a single index
                    // still tests that one point.
                    for (int i = point_start_index; i <= point_index_stop; i++)
                    {
                        Point3d point_i = PointList[i].Point3d;
                        Point3d p_it = new Point3d(point_i.X, point_i.Y, 0); //точка для поиска, без Z координаты
                        //точка на полилинии с учетом Z координаты
                        Point3d pt = polyline.GetClosestPointTo(p_it, false);
                        // точка на полилинии без учета Z координаты
                        Point3d pt_nz = new Point3d(pt.X, pt.Y, 0); //точка для поиска, без Z координаты
                        double current_length = p_it.DistanceTo(pt_nz); //длина между точками без учета Z координаты
                       
                        // Strictly less than the capture distance; a point already collected from
                        // an earlier polyline is not added twice.
                        if (current_length < error)
                            if (OId.IndexOf(PointList[i].ObjectId) == -1) OId.Add(PointList[i].ObjectId);
                    }
                }
                ed.SetImpliedSelection(OId.ToArray()); //выделяем найденные точки

                tr1.Commit();  //завершаем транзакцию
            }
            // PointList is static and is filled on each run, so it must be emptied here or points
            // from this run would carry into the next.
            PointList.Clear();

            ed.WriteMessage("\nНайдено " + OId.Count.ToString() + " точек, затрачено времени: " + (DateTime.Now - start_time).TotalSeconds.ToString() + " секунд");
        }


        //-------------------------------------- упрощение облака точек ---------------------------------------------------
        [CommandMethod("net_points_simpl_min_dist")]
        public static void net_points_simpl_min_dist()
        {
            List<Point3d> list_point = new List<Point3d>(); //указываем тип для списка данных
            List<Point3d> list_point_simpl = new List<Point3d>(); //указываем тип для списка данных
            SelectionSet ss = null;
            ss = sel_obj("\nУкажите точки: ", "POINT"); if (ss == null) return;

            // выбранные объекты, запрос на ввод данных вернул ОК
            int points_before = ss.Count; // запоминаем количество выбранных точек
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; //редактор
            PromptDoubleOptions opt = new PromptDoubleOptions("Укажите расстояние для упрощения: "); //создаем опции 
            opt.AllowNegative = false;       //запрещаем ввод отрицательных чисел
            opt.AllowNone = false;           //запрещаем ввод по умолчанию (Enter)
            opt.AllowZero = false;           //запрещаем ввод нуля
            PromptDoubleResult res = ed.GetDouble(opt); //запрашиваем число
            if (res.Status != PromptStatus.OK) return; //если нажал Escape
            double error = res.Value; //расстояние для упрощения

            DateTime start_time = DateTime.Now;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; //доступ к документу
            Database db = doc.Database; //BD активного документа 
            //------------------------------------ окно транзакции -----------------------------------------
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ss.GetObjectIds()) //удалаеям точки и заполняем список
                {
                    // Every selected point is erased first and the kept ones are recreated as new
                    // DBPoint objects in the current space, so the originals' handles and
                    // properties other than position are not carried over.
                    DBPoint point = tr.GetObject(id, OpenMode.ForWrite) as DBPoint;
                    Point3d pt = point.Position;
                    point.Erase();
                    list_point.Add(pt); // в список точки для обработки
                }

                сортировка_точек_по_икс(ref list_point);//сортировка по X
                // Points are taken from the left end of the sorted list. A point is kept only if
                // its nearest remaining neighbour is farther than the spacing, so of two close
                // points the earlier one is dropped and the later one stays to be tested again.
                while (list_point.Count > 1)
                {
                    Point3d Pt_search_group = list_point[0];
                    list_point.Remove(Pt_search_group);   //убираем точку из списка

                    // search_min_dist needs the list still sorted by X; removing the first element
                    // keeps that order.
                    int Nmin = search_min_dist(list_point, Pt_search_group); //энка ближайшей точки 
                    double current_distance = dist(Pt_search_group, list_point[Nmin]); //записываем расстояние между точками

                    if (current_distance > error)
                    {
                        list_point_simpl.Add(Pt_search_group); //текущая точка добавляем в итоговый список
                    }
                } // цикл <> список пустой
                //в списке "список остаток",  осталась одна последняя точка ее так же нужно добавить в список "список итоговый"
                list_point_simpl.Add(list_point[0]); //последняя точка из блока
                list_point.Remove(list_point[0]); //убираем точку из списка "список остаток", теперь он должен быть пустым
                //
                foreach (Point3d p in list_point_simpl)
                {
                    DBPoint pt_current = new DBPoint(p);

                    BlockTableRecord cs = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    cs.AppendEntity(pt_current);
                    tr.AddNewlyCreatedDBObject(pt_current, true);
                }

                ed.WriteMessage("\nБыло точек: " + points_before.ToString() + ", осталось: " + list_point_simpl.Count.ToString() + " , затрачено времени: " + (DateTime.Now - start_time).TotalSeconds.ToString() + " секунд");
                tr.Commit();
            } //---------------------------------------- конец транзакции -----------------------
        } //------------ конец процедуры упрощения ------------------
        /// <summary>
        /// Runs when the assembly loads and expects an active document.
        /// </summary>
        public void Initialize() //------------------- Обязательно для NET -----------------------
        {

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; //редактор
            ed.WriteMessage("Инициализация NET библиотеки PointTools..." + System.Environment.NewLine); //сообщение в командной строке

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; //подключаемся к документу AutoCad

            // This sets a flag in the LISP environment that scripts can check; the command runs
            // once the document is idle.
            doc.SendStringToExecute("(setq norretia_loaded T)(princ) ", true, false, false); //статус о том, что библиотека подключена
        }

        public void Terminate()
        {

        }
        /// <summary>
        /// The cast cuts toward zero, so -2.7 gives -2, and a value outside the int range
        /// overflows.
        /// </summary>
        static public double Truncate(double var) //имитация функции fix
        {
            return (int)var;
        }

        /// <summary>
        /// Expects PointList sorted ascending by X and non-empty; an empty list throws on
        /// PointList[0].
        /// </summary>
        static public int my_sub(double x) //отбор точек лежащию в окрестности от стартовой координаты полилинии
        {
            int index1 = 0;
            // index2 starts at Count, one past the last element, so a bracket can reach
            // PointList[Count]; the strict range test that follows keeps x under the last X.
            int index2 = PointList.Count;
            int ip = 0; int jp = 0, ind_end, km = 0;

            // A coordinate strictly inside the sorted X range is bisected down to the bracketing
            // pair; one at or beyond either end maps to index 0 or Count - 1, so the result is
            // always a valid index of a non-empty PointList.
            if (x > PointList[0].Point3d.X && x < PointList[PointList.Count - 1].Point3d.X)
            {// начинаем поиск, если есть отклонения
                while ((index2 - index1) > 1)
                {
                    // With an even span the two probes are the middle pair; with an odd span
                    // Truncate drops the half. Example: index1 = 0, index2 = 4 gives a span of 5,
                    // so ip = 2 and jp = 3.
                    if ((index2 - index1 + 1) % 2 == 0)
                    {
                        ip = (int)(index1 + ((index2 - index1 + 1) / 2d - 1));
                        jp = (int)(index1 + (index2 - index1 + 1) / 2d);
                    }
                    else
                    {
                        ip = (int)(index1 + Truncate((index2 - index1 + 1) / 2d));
                        jp = (int)(index1 + Truncate(1 + (index2 - index1 + 1) / 2d));
                    }
                    //настраиваем точку start
                    if (x >= PointList[ip].Point3d.X && x <= PointList[jp].Point3d.X)
                    {
                        index1 = ip;
                        index2 = jp;
                    }
                    else
                    {
                        if (x < PointList[ip].Point3d.X) index2 = ip; else index1 = jp;
                    } //конец изменения точки отсчета и конца
                } //конец цикла

                //если дошли до этой точки, работать осталось еще с двумя точками
                //опорная точка
                if (x - PointList[index1].Point3d.X < PointList[index2].Point3d.X - x) ind_end = index1; else ind_end = index2;
                //окончательная точка
                km = ind_end;
            } // закончился поиск по оси Х стартовйо точки полилинии
            else // эта точка за пределами списка на обработку
            {
                if (x <= PointList[0].Point3d.X) km = 0; else km = PointList.Count - 1;
            }
            return km;
        }
        /// <summary>
        /// Selection sort by X, ascending; each pass makes exactly one swap, possibly with itself.
        /// </summary>
        static public void sel_sort(ref List<lp_data> lp) //сортировка выбором по X
        {
            int k;
            lp_data x;

            for (int i = 0; i < lp.Count - 1; i++)
            {
                k = i;
                for (int j = i + 1; j < lp.Count; j++)
                {
                    if (lp[j].Point3d.X < lp[k].Point3d.X)
                    {
                        k = j;
                    }
                }
                x = lp[i];
                lp[i] = lp[k];
                lp[k] = x;
            }
        }//
        /// <summary>
        /// Returns the index of the nearest point in plan. It first bisects by X, then walks right
        /// and left while the X gap alone is smaller than the best distance found so far, because
        /// past that no point can be nearer. Requires a non-empty list sorted by X.
        /// </summary>
        private static int search_min_dist(List<Point3d> список_точек, Point3d точка) // поисковой по одной координате , очень быстро 
        // ВАЖНО - работает с готовым отсортированным по Х списком точек
        {
            int index1 = 0;
            int index2 = список_точек.Count - 1;
            int ip = 0; int jp = 0, ind_end, km = 0;
            double x = точка.X;

            // Bisection runs only when X lies strictly inside the list's X range; otherwise the
            // search starts from the matching end.
            if (x > список_точек[0].X && x < список_точек[список_точек.Count - 1].X)
            {// начинаем поиск, если есть отклонения
                while ((index2 - index1) > 1)
                {
                    if ((1 + (index2 - index1)) % 2 == 0)
                    {
                        ip = index1 + ((1 + (index2 - index1)) / 2 - 1);
                        jp = index1 + (1 + (index2 - index1)) / 2;
                    }
                    else
                    {
                        ip = index1 + (1 + (index2 - index1)) / 2;
                        jp = index1 + (1 + (1 + (index2 - index1)) / 2);
                    }
                    //настраиваем точку start
                    if (x >= список_точек[ip].X && x <= список_точек[jp].X)
                    {
                        index1 = ip;
                        index2 = jp;
                    }
                    else
                    {
                        if (x < список_точек[ip].X) index2 = ip; else index1 = jp;
                    } //конец изменения точки отсчета и конца
                } //конец цикла

                //если дошли до этой точки, работать осталось еще с двумя точками
                //опорная точка
                if (x - список_точек[index1].X < список_точек[index2].X - x) ind_end = index1; else ind_end = index2;
                //окончательная точка
                km = ind_end;
            }
            else
            {// точка СЛЕВА либо СПРАВА от всего списка
                if (x < список_точек[0].X) km = 0; else km = список_точек.Count - 1;
            }

            //
            int i = km; int l = km;
            //ищем справа
            while (i < список_точек.Count - 1 && (список_точек[1 + i].X - точка.X) < dist(список_точек[l], точка))
            {
                i++;
                if (dist(точка, список_точек[i]) < dist(точка, список_точек[l])) l = i;
            } //end while

            //ищем слева
            i = km; int k = km;
            // The stop test here compares against the distance of the current point i, not the
            // best k found so far, so the walk left can stop later than the one to the right.
            while (i > 0 && (точка.X - список_точек[i - 1].X) < dist(список_точек[i], точка))
            {
                i--;
                if (dist(точка, список_точек[i]) < dist(точка, список_точек[k])) k = i;
            } //end while

            // A tie between the right and left candidates goes to the left one.
            if (dist(точка, список_точек[l]) < dist(точка, список_точек[k])) km = l;
            else km = k;
            return km;
        } // конец процедуры поиска точки
        /// <summary>
        /// Plan distance; Z is ignored, as in all the get_dist overloads.
        /// </summary>
        private static double dist(Point3d p1, Point3d p2)
        // найти расстояние между двумя точками без учета координаты Z
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }
        private bool is_number(string str)
        {
            string s = "0123456789.";
            bool f = true;
            // An empty string returns true; several dots and signs are not checked.
            for (int i = 0; i < str.Length; i++) if (s.IndexOf(str.Substring(i, 1)) == -1) f = false;
            return f;
        }
        private double ConvertToDouble(string str)
        {
            double d;
            try
            {
                // Tries a dot as the decimal separator first and then a comma, so it works under
                // either culture setting.
                d = Convert.ToDouble(str.Replace(",", "."));
            }
            catch { d = Convert.ToDouble(str.Replace(".", ",")); }
            return d;
        }
        /// <summary>
        /// Exchange sort by X, ascending, done in place; with n points it takes n(n-1)/2
        /// comparisons.
        /// </summary>
        private static void сортировка_точек_по_икс(ref List<Point3d> points)
        {
            Point3d temp; //создаем переменную типа точка
            for (int k0 = 0; k0 < points.Count; k0++) //опорная вершина
            {
                for (int l0 = k0 + 1; l0 < points.Count; l0++) //проверка вершин
                {
                    if (points[l0].X < points[k0].X) //если проверяемая вершина левее опорной
                    {
                        // то меняем местами опорную и проверяемую вершины
                        temp = points[k0];
                        points[k0] = points[l0];
                        points[l0] = temp;
                    }
                }
            }
        }//конец функции

        //------------------------------------------------ проверка на существование блока ---------------------------------------------------------------------
        static public bool exist_block(string block_name)
        {
            bool result = false;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; //доступ к документу
            Database db = doc.Database; //BD активного документа 
            using (Transaction tr = db.TransactionManager.StartTransaction()) // создаем транзакцию
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(block_name)) result = true;
            }
            return result;
        }
        //-------------------------------- функция определения попадания объекта в габаритный контур  --------------------------------------------------
        public bool inters_obj_bounding_box(Point3d min_p1, Point3d max_p1, Point3d min_p2, Point3d max_p2)
        {
            bool fl = false;
            double min_x_1 = min_p1.X;
            double max_x_1 = max_p1.X;
            double min_y_1 = min_p1.Y;
            double max_y_1 = max_p1.Y;


            Point3d p1_2 = min_p2;                                //координаты второго объекта
            Point3d p2_2 = new Point3d(min_p2.X, max_p2.Y, 0);
            Point3d p3_2 = max_p2;
            Point3d p4_2 = new Point3d(max_p2.X, min_p2.Y, 0);


            if (p1_2.X >= min_x_1 && p1_2.X <= max_x_1 && p1_2.Y >= min_y_1 && p1_2.Y <= max_y_1) fl = true;
            if (p2_2.X >= min_x_1 && p2_2.X <= max_x_1 && p2_2.Y >= min_y_1 && p2_2.Y <= max_y_1) fl = true;
            if (p3_2.X >= min_x_1 && p3_2.X <= max_x_1 && p3_2.Y >= min_y_1 && p3_2.Y <= max_y_1) fl = true;
            if (p4_2.X >= min_x_1 && p4_2.X <= max_x_1 && p4_2.Y >= min_y_1 && p4_2.Y <= max_y_1) fl = true;
            return fl;
        } //конец процедуры


        //------------------------------------------ вставка блока пикеты ------------------------------------------------------
        [CommandMethod("test01")]
        public static void test01()
        {
            //проверка на существования блока gp_picket
            if (exist_block("gp_picket"))
            {

                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; //доступ к документу
                Database db = doc.Database; //BD активного документа 
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; //редактор
                ed.WriteMessage("нужный блок присутствует" + System.Environment.NewLine);
                //----------------- блок транзакции
                using (Transaction tr1 = db.TransactionManager.StartTransaction()) //создаем транзакцию
                {
                    BlockTable bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead); //доступ к таблице блоков из библиотеки библиотеки текущего документа
                    BlockTableRecord currSpace = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite); //доступ к текущему пространству чертежа              
                    BlockTableRecord btr = (BlockTableRecord)bt["gp_picket"]. // тут можно указать имя любого нужного блока. но этот блок долже быть в чертеже или в группе блоков
                        GetObject(OpenMode.ForRead); //находим обобщенный объект, определяющий геометроческую информацию
                    //нашли блок
                    // далее эталон информации переносим в базу данных :
                    //создаем примитив блока (блок со своими координатами) на место эталона
                    BlockReference br = new BlockReference(new Point3d(0, 0, 0), btr.ObjectId); //создаем вставку эталона блокаа 
                    currSpace.AppendEntity(br);// добавляем блок на свое место
                    tr1.AddNewlyCreatedDBObject(br, true); // добавляем данные блока
                    //определяем Annotative !!!
                    ObjectContextManager ocm = db.ObjectContextManager; // весь контекст документа
                    ObjectContextCollection occ = ocm.GetContextCollection("ACDB_ANNOTATIONSCALES"); // колекция масштабов
                    // A reference to an annotative block is given the current annotation scale.
                    if (btr.Annotative == AnnotativeStates.True) // если блок аннотативный
                        Autodesk.AutoCAD.Internal.ObjectContexts.AddContext(br, occ.CurrentContext); // привязываем масштаба к данному блоку

                    br.SetDatabaseDefaults();  //устанавливаем значения по умолчанию
                    // добавляем атрибуты (если есть)
                    if (btr.HasAttributeDefinitions) // перебор id-атрибутов и если AttributeDefinition то перебрать 
                    {
                        // The attribute definitions are read through the transaction that is open
                        // on this thread.
                        IEnumerable<AttributeDefinition> attDefs = btr.Cast<ObjectId>()
                            .Where(n => n.ObjectClass.Name == "AcDbAttributeDefinition")
                            .Select(n => (AttributeDefinition)n.GetObject(OpenMode.ForRead));

                        // далее перебор найденных атрибутов
                        foreach (AttributeDefinition attDef in attDefs)
                        {
                            AttributeReference attRef = new AttributeReference();
                            // The definition's geometry is transformed by the reference's
                            // BlockTransform, so the attribute follows the insertion point.
                            attRef.SetAttributeFromBlock(attDef, br.BlockTransform);
                            br.AttributeCollection.AppendAttribute(attRef); //записываем в коллекцию атрибутов 
                            // The tag is compared case-sensitively.
                            if (attRef.Tag == "OTMETKA") attRef.TextString = "321654"; //записываем текст
                            // теперь добавляем атрибуты в коллекцию всех объектов tr 1 транзакции
                            tr1.AddNewlyCreatedDBObject(attRef, true);

                            // АТРИБУТЫ - ТОЖЕ АННОТАТИВНЫЕ ОБЪЕКТЫ !!! УСТАНОВИТЬ МАСШТАБИРОВАНИЕ
                            if (btr.Annotative == AnnotativeStates.True) // если блок аннотативный
                                Autodesk.AutoCAD.Internal.ObjectContexts.AddContext(attRef, occ.CurrentContext); // привязываем масштаба к данному блоку
                        }
                    } // создание атрибутов
                    tr1.Commit(); // закрыли транзакцию


                }
            } // конец проверки на существования блока gp_picket
            else
            {
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; //редактор
                ed.WriteMessage("нужный блок ОТСУТСТВУЕТ" + System.Environment.NewLine);
            }
        } //конец процедуры теста
        //************************************ конец процедурам ***************************************************

        //************************************ начало процедурам преоброщзования ***************************************************
        /* удаление повторяющихся точек из списка, переданного из LISP
        */

        [LispFunction("point3d_erase_double")]
        public ResultBuffer point3d_erase_double(ResultBuffer args) //
        {
            var b = new ResultBuffer(); //это будет список ответа (без повторяющихся элементов) 
            var p = new List<Point3d>(); //анализируемый список

            // 5009 marks a 3D point in the buffer; every other item is skipped, so list brackets
            // and other values are ignored.
            foreach (var item in args) if (item.TypeCode == 5009) // если точка из 3 координат
                {
                    Point3d pp = (Point3d)item.Value;

                    if (p.Count == 0) p.Add(pp); //первый элемент в список всегда есть

                    else // в списке есть элементы
                    {
                        bool fl = true; int i = 0;
                        while (fl && i < p.Count) // цикл просмотра текущего элемента на повтор станных
                        {
                            // Two points closer than 0.0001 count as the same, and the first one
                            // seen is the one kept. Each new point is checked against all kept
                            // ones, so the run time grows with the square of the count.
                            if (pp.DistanceTo(p[i]) < 0.0001) fl = false; //точка повторяется в списке, пропускаем ее проверку
                            i++;
                        } //конец цилка для повторных точек
                        if (fl) // точка не повторяется, цикл перебора дошел до конца
                            p.Add(pp); // добавили точку в список,
                    }
                }//end foreach
            //готово нужный список есть
            b.Add(new TypedValue(5016, null)); // (
            for (int i = 0; i < p.Count; i++) //перебор значений из нового списка
            {
                b.Add(new TypedValue(5016, null));   //(
                b.Add(new TypedValue(5004, p[i].X));
                b.Add(new TypedValue(5004, p[i].Y));
                b.Add(new TypedValue(5004, p[i].Z));
                b.Add(new TypedValue(5017, null));  //)
            }
            b.Add(new TypedValue(5017, null)); // )

            return b;
        }//конец процедуры point3d_erase_double

        [LispFunction("point2d_erase_double")]
        public ResultBuffer point2d_erase_double(ResultBuffer args) //
        {
            var b = new ResultBuffer(); //это будет список ответа (без повторяющихся элементов) 
            var p = new List<Point2d>(); //анализируемый список

            // Only 5002 items, 2D points, are taken.
            foreach (var item in args) if (item.TypeCode == 5002) // если точка из 2 координат
                {
                    Point2d pp = (Point2d)item.Value;

                    if (p.Count == 0) p.Add(pp); //первый элемент в список всегда есть

                    else // в списке есть элементы
                    {
                        bool fl = true; int i = 0;
                        while (fl && i < p.Count) // цикл просмотра текущего элемента на повтор станных
                        {
                            if (pp.GetDistanceTo(p[i]) < 0.0001) fl = false; //точка повторяется в списке, пропускаем ее проверку
                            i++;
                        } //конец цилка для повторных точек
                        if (fl) // точка не повторяется, цикл перебора дошел до конца
                            p.Add(pp); // добавили точку в список,
                    }
                }//end foreach
            //готово нужный список есть
            b.Add(new TypedValue(5016, null)); // (
            for (int i = 0; i < p.Count; i++) //перебор значений из нового списка
            {
                b.Add(new TypedValue(5016, null));   //(
                b.Add(new TypedValue(5004, p[i].X));
                b.Add(new TypedValue(5004, p[i].Y));
                b.Add(new TypedValue(5017, null));  //)
            }
            b.Add(new TypedValue(5017, null)); // )

            return b;
        }//конец процедуры point2d_erase_double

        [LispFunction("net_auditcontr_inters")]
        //проверяем контур на пересечение ребер, если пересекаются, добавляем точку в список для дебагирования
        public ResultBuffer net_auditcontr_inters(ResultBuffer args) //
        {
            var res = new ResultBuffer(); //это будет список ответа (без повторяющихся элементов) 
            var po = new List<Point2d>(); //анализируемый список
            var pc = new List<Point2d>(); //список для дебагирования

            //заполняем список возможных пересечений
            foreach (var item in args) if (item.TypeCode == 5002) // если точка из 2 координат
                {
                    Point2d pp = (Point2d)item.Value;

                    if (po.Count == 0) po.Add(pp); //первый элемент в список всегда есть
                    else // в списке есть элементы
                    {
                        bool fl = true; int i = 0;
                        while (fl && i < po.Count) // цикл просмотра текущего элемента на повтор станных
                        {
                            if (pp.GetDistanceTo(po[i]) < 0.0001) fl = false; //точка повторяется в списке, пропускаем ее проверку
                            i++;
                        } //конец цилка для повторных точек
                        if (fl) // точка не повторяется, цикл перебора дошел до конца
                            po.Add(pp); // добавили точку в список, 
                    }
                }//end foreach

            //проверка ребер на пеерсечение (выделены дополнительный список для дебагирования)
            //способ проверки - перебор всех ребер А-В, затем С-D не является циклическим форачом
            //А-В C-D нельзя сравнивать с D-C !!! - не имеет смысла

            //по является исключительно списком вершин, а не вершин и ребер

            //устанавливаем первое ребро
            for (int i = 0; i < po.Count - 2; i++)
            {
                Point2d A = po[i];
                Point2d B = po[i + 1];

                //устанавливаем второе ребро 
                for (int j = i + 2; j < po.Count - 1; j++)
                {
                    Point2d C = po[j];
                    Point2d D = po[j + 1];

                    // Parallel edges give a zero divisor and so an infinite or NaN point; the
                    // sum-of-distances check then rejects it.
                    var X = Intersection_2d(A, B, C, D);
                    if (X != null)
                    {
                        pc.Add((Point2d)X);
                    }
                }
            }//end for
            res.Add(new TypedValue(5016, null)); // (
            for (int i = 0; i < pc.Count; i++) //перебор значений из нового списка
            {
                res.Add(new TypedValue(5016, null));   //(
                res.Add(new TypedValue(5004, pc[i].X));
                res.Add(new TypedValue(5004, pc[i].Y));
                res.Add(new TypedValue(5017, null));  //)
            }
            res.Add(new TypedValue(5017, null)); // )

            return res;
        }//конец процедуры net_auditcontr_inters

        /// <summary>
        /// возвращает дистанцию между двумя двухмерными точками
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double get_dist(Point2d a, Point2d b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        /// <summary>
        /// возвращает дистанцию между 2d PLine точкой и 3d PLine точкой
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double get_dist(Point2d a, Point3d b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        /// <summary>
        /// возвращает дистанцию между 3d PLine точкой и  2d PLine точкой
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double get_dist(Point3d a, Point2d b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        /// <summary>
        /// возвращает дистанцию между тремерными точками
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double get_dist(Point3d a, Point3d b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        static public bool equal(double var1, double var2, double tol)
        {
            if (Math.Abs(var1 - var2) < tol) return true;
            else return false;
        }

        [LispFunction("Intersection_2d1")]
        public ResultBuffer Intersection_2d1(ResultBuffer args)
        {
            // Expects at least four 3D points; a shorter buffer or other value types will throw.
            TypedValue[] vals = args.AsArray();
            Point3d A = (Point3d)vals[0].Value;
            Point3d B = (Point3d)vals[1].Value;
            Point3d C = (Point3d)vals[2].Value;
            Point3d D = (Point3d)vals[3].Value;

            double xa = A.X;
            double ya = A.Y;
            double xab = B.X - A.X;
            double yab = B.Y - A.Y;
            double xb = C.X;
            double yb = C.Y;
            double xbl = D.X - C.X;
            double ybl = D.Y - C.Y;

            // Both expressions are the same cross product with opposite sign, and zero means the
            // lines are parallel or a segment has zero length. Only an exact zero is caught here.
            if (yab * xbl - ybl * xab == 0 || xab * ybl - xbl * yab == 0)
                return null;
            // This is where the two infinite lines meet. The check below keeps O only if it lies
            // on both segments: the distances to the two endpoints add up to the segment's length
            // within 1e-6.
            double xo = (xa * yab * xbl - xb * ybl * xab - ya * xab * xbl + yb * xab * xbl) / (yab * xbl - ybl * xab);
            double yo = (ya * xab * ybl - yb * xbl * yab - xa * yab * ybl + xb * yab * ybl) / (xab * ybl - xbl * yab);
            Point2d O = new Point2d(xo, yo);
            double dab = get_dist(A, B);
            double dbl = get_dist(C, D);

            // проверка на превышение точности
            if (!equal(get_dist(A, O) + get_dist(B, O), dab, 0.000001)) return null;
            if (!equal(get_dist(C, O) + get_dist(D, O), dbl, 0.000001)) return null;

            ResultBuffer rb1 = new ResultBuffer();
            rb1.Add(new TypedValue(5016, null)); // (
            rb1.Add(new TypedValue(5004, xo));
            rb1.Add(new TypedValue(5004, yo));
            rb1.Add(new TypedValue(5017, null)); // )
            return rb1;
        }

        /// <summary>
        /// Returns a boxed Point2d, or null when the segments do not meet.
        /// </summary>
        public static object Intersection_2d(Point2d A, Point2d B, Point2d C, Point2d D)
        {
            //------------------ разбитие на параметры для красоты

            double xa = A.X;
            double ya = A.Y;
            double xab = B.X - A.X;
            double yab = B.Y - A.Y;


            double xb = C.X;
            double yb = C.Y;
            double xbl = D.X - C.X;
            double ybl = D.Y - C.Y;
            double xo = (xa * yab * xbl - xb * ybl * xab - ya * xab * xbl + yb * xab * xbl) / (yab * xbl - ybl * xab);
            double yo = (ya * xab * ybl - yb * xbl * yab - xa * yab * ybl + xb * yab * ybl) / (xab * ybl - xbl * yab);
            Point2d O = new Point2d(xo, yo);
            double dab = get_dist(A, B);
            double dbl = get_dist(C, D);

            // проверка на превышение точности
            if (!equal(get_dist(A, O) + get_dist(B, O), dab, 0.000001)) return null;
            if (!equal(get_dist(C, O) + get_dist(D, O), dbl, 0.000001)) return null;

            return O;
        }

        [LispFunction("net_inters_objects")]
        public ResultBuffer net_inters_objects(ResultBuffer args)
        {
            //в list передаются два n-вершинника
            TypedValue[] vals = args.AsArray();
            // Expects two polyline entity names, which arrive as ObjectIds, and returns their two lengths.
            Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline polylineA = (Polyline)tr.GetObject((ObjectId)vals[0].Value, OpenMode.ForRead);
                Polyline polylineB = (Polyline)tr.GetObject((ObjectId)vals[1].Value, OpenMode.ForRead);

                ResultBuffer result = new ResultBuffer();
                result.Add(new TypedValue(5016, null));
                result.Add(new TypedValue(5004, polylineA.Length));
                result.Add(new TypedValue(5004, polylineB.Length));

                result.Add(new TypedValue(5017, null));

                return result;
            }
        }
    }

}
