/*
 * Searches a directory tree for GPX files that have any point or line within a given distance of a
 * position, and prints the path of each such file to the console. Create takes the directory from
 * the -find_close argument, Parse reads the -pos and -dist switches that follow it, and Exec walks
 * the tree. The store is never read or changed. GpxReader parses each file into fresh point and
 * polynode lists.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace mp.wiz
{
	// a little command to identify which gpx files may contain a point: -find_close {dir} -pos lat,lon [-dist km]
	class mpw_findclose : mpw_function
	{
        private const String COMSTRING = "-find_close";
        private const String COMNAME = "find close objects";
        
        private String dir;
        /// <summary>
        /// Replaced by -pos; the default branch of Parse throws while IsValid is false for it.
        /// </summary>
        private Vertex pos = new Vertex(false);
        /// <summary>
        /// In kilometers, default 20; compared as dist * 1000 against Distance.
        /// </summary>
        private double dist = 20; //km

		public mpw_findclose(bool add)
			: base(add)
		{
		}

		public mpw_findclose()
		{
		}

        public override bool IsItsCommand(string s)
		{
            if (s.Equals(COMSTRING)) return true;
            return false;
		}

        public override bool IsLevelDependant() { return false; }

		public override mpw_function Create(String sw, String arg, out int parsed, byte decs)
		{
			base.Create(sw, arg, out parsed, decs);
			mpw_findclose mff = new mpw_findclose();

			if (arg == null) throw new Exception(COMNAME + ": give a directory name as parameter");
            mff.dir = arg;

			parsed = PARSE_ARG_CONSUMED | PARSE_OK;

			return mff;
		}

		public override int Parse(String sw, String arg)
		{
			int result = PARSE_NOPE;
            switch (sw)
            {
                case "-pos":
                    if (arg == null) throw new Exception(COMNAME + ": -pos requires a lat,lon tuple as parameter");
                    String[] tmp = arg.Split(',');
                    double lat, lon;
                    // The value is read as lat,lon, but Vertex takes lon first.
                    if (tmp.Length == 2 && ParseHelper.test_double(tmp[0], out lat) && ParseHelper.test_double(tmp[1], out lon))
                        pos = new Vertex(lon, lat);
                    else
                        throw new Exception(COMNAME + ": -pos requires a lat,lon tuple as parameter");
                    result = PARSE_ARG_CONSUMED | PARSE_OK;
                    
                    break;
                case "-dist":
                    // !(dist > 0) also rejects NaN.
                    if (arg == null || !ParseHelper.test_double(arg, out dist) || !(dist > 0)) throw new Exception(COMNAME + ": -dist requires a positive number as parameter");
                    result = PARSE_ARG_CONSUMED | PARSE_OK;
                    break;
                default:
                    // Any switch other than -pos and -dist that arrives while no valid position is
                    // set throws, so -pos has to come first.
                    if (!pos.IsValid()) throw new Exception(COMNAME + ": requires the -pos lat,lon option");
                    break;
            }            
			
            return result;
		}

        /// <summary>
        /// Recursive: the files of this directory are checked first, then each subdirectory. A file
        /// is printed at most once, because the point loop sets found and stops, and the polynode
        /// loop runs only if no point was close.
        /// </summary>
        private void processdir(String dir)
        {
            foreach(String i in Directory.GetFiles(dir, "*.gpx"))
            {
                LinkedList<Polynode> p_list = new LinkedList<Polynode>();
                LinkedList<Point> pt_list = new LinkedList<Point>();
                GpxReader gr = new GpxReader(p_list, pt_list, 0, 0);

                FileStream f = new FileStream(i, FileMode.Open, FileAccess.Read);
                gr.read(f);
                f.Close();

                bool found = false;
				foreach(Point p in pt_list)
					if(p.Distance(pos, true) <= dist * 1000)
					{
						Console.WriteLine(i);
						found = true;
						break;
					}

				if(!found)
					foreach(Polynode n in p_list)
						if(n.Distance(pos, true) <= dist * 1000)
						{
							Console.WriteLine(i);
							break;
						}
			}

			foreach(String i in Directory.GetDirectories(dir))
				processdir(i);
        }

		public override int Exec(mpw_store s, run_result rr)
		{
            mpw_msgs.msg(COMNAME + ": finding close gpx files...\n");
            processdir(dir);
            mpw_msgs.msg("done\r\n");

			return base.Exec(s, rr);
		}
	}
}
