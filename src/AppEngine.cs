/*
 * Gates the app's event service on the AppEngine_Start setting and, when it is enabled, records an
 * optional root directory and registers an AppMesEventService with MesEngine.
 */
using System;
using net.Yw.cmlog.log;
using com.rallarex.working.tool;
using com.rallarex.working;

namespace com.rallarex.working
{
    public class AppEngine : Engine
    {
        static string RootDir = "";
        private Log LOG = LogFactory.getLog<AppEngine>(typeof(AppEngine));

        private IMesEventService mesEventService;

        /// <summary>
        /// 引擎开始运行
        /// </summary>
        /// <returns></returns>
        public int Start(String[] args)
        {
            string AppEngine_Start = MesContext.Get_ConfigValue("AppEngine_Start");
            LOG.debug("AppEngine_Start:{0}", AppEngine_Start);

            if (!"1".Equals(AppEngine_Start))
            {
                return 0;
            }

            if (args.Length > 0)
            {
                RootDir = args[0];
            }

            // RootDir is assigned before this line because the service constructor builds its save
            // path from GetRootDir(). The constructor also blocks until its WebSocket connects, so
            // Start does not return until then.
            mesEventService = new AppMesEventService();
            MesEngine.addMesEventService(mesEventService);

            return 0;
        }

        public static string GetRootDir()
        {
            return RootDir;
        }

    }


}
