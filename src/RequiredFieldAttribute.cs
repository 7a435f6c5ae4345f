/*
 * Stores two flags, AutoSearch and AutoCreate, for a class or field; both are false by default.
 * The single-argument constructor sets only AutoSearch, so AutoCreate must be set as a named
 * argument. The type only holds these flags and does not act on them itself.
 */
using System;

namespace Blaze
{
    /// <summary>
    ///     附着在MonoBehavior下的字段，如果不为null，在序列化阶段就会尝试搜索或生成并赋值（生成根据下班设置）
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public sealed class RequiredFieldAttribute : Attribute
    {
        private bool _autoCreate;
        private bool _autoSearch;

        /// <summary>
        ///     构造一个对象
        /// </summary>
        /// <param name="autoSearch">自动搜索(Editor下)</param>
        public RequiredFieldAttribute(bool autoSearch)
        {
            AutoSearch = autoSearch;
        }

        /// <summary>
        ///     构造一个对象
        /// </summary>
        public RequiredFieldAttribute()
        {
        }

        /// <summary>
        ///     自动搜索(Editor下)
        /// </summary>
        public bool AutoSearch
        {
            get { return _autoSearch; }

            set { _autoSearch = value; }
        }

        /// <summary>
        ///     自动创建(Editor下)
        /// </summary>
        public bool AutoCreate
        {
            get { return _autoCreate; }

            set { _autoCreate = value; }
        }
    }
}
