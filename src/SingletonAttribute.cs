using System;

namespace Blaze
{
    public class SingletonAttribute : Attribute
    {
        /// <summary>
        /// 手动创建（不会自动寻找，注意如果一个手动被切换的Scene）
        /// </summary>
        public bool CreateByManual { get; set; }

        /// <summary>
        /// 可以多存场景切换。
        /// </summary>
        public bool DontDestroyOnLoad
        {
            // Manually created singletons are never kept across scene loads.
            get { return !CreateByManual; }
        }

        /// <summary>
        /// 层级，用以分离界面和生产级别。
        /// </summary>
        public string Hierarchy { get; set; }

        /// <summary>
        /// 预制体路径， Resources
        /// </summary>
        public string PrefabPath { get; set; }
    }
}
