// Stand-in: the IoC class factory of a library that can't be had here, written from its callers
// in src/; it hands on to Castle.Windsor.
using System;
using System.Collections.Generic;
using System.IO;
using Castle.Windsor;
using Castle.Windsor.Installer;

namespace Autodesk.Social.Core.InversionOfControl
{
    public sealed class CastleClassFactory
    {
        public static CastleClassFactory Instance { get; } = new CastleClassFactory();

        private readonly IWindsorContainer mContainer = new WindsorContainer();
        private readonly HashSet<string> mConfigFiles = new HashSet<string>();

        private CastleClassFactory()
        {
        }

        /// <summary>
        /// Installs the components of a Windsor XML file in the app's base directory; a file
        /// already added is not installed twice.
        /// </summary>
        public void AddConfigFile(string configFileName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, configFileName);
            lock (mConfigFiles)
            {
                if (mConfigFiles.Add(path))
                {
                    mContainer.Install(Configuration.FromXmlFile(path));
                }
            }
        }

        public T Resolve<T>()
        {
            return mContainer.Resolve<T>();
        }
    }
}
