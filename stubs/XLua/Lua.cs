// Stand-in for XLua (not XLua's code): the two members the scripts call, handing on to NLua,
// which runs real Lua. A host wraps an NLua table or function to hand it in.
namespace XLua
{
    public class LuaTable
    {
        private readonly NLua.LuaTable mTable;

        public LuaTable(NLua.LuaTable table) { mTable = table; }

        /// <summary>The value under the key, as T; tables and functions come wrapped, a missing key gives default.</summary>
        public T Get<T>(string key)
        {
            var value = mTable[key];
            var table = value as NLua.LuaTable;
            if (table != null) value = new LuaTable(table);
            var function = value as NLua.LuaFunction;
            if (function != null) value = new LuaFunction(function);
            return value is T ? (T)value : default(T);
        }
    }

    public class LuaFunction
    {
        private readonly NLua.LuaFunction mFunction;

        public LuaFunction(NLua.LuaFunction function) { mFunction = function; }

        public void Action<T1, T2, T3>(T1 a1, T2 a2, T3 a3) { mFunction.Call(a1, a2, a3); }
    }
}
