// Stand-in for Neo.IronLua (not served here): only the members that the program calls. The Lua
// work is handed on to the served interpreter MoonSharp.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

namespace Neo.IronLua
{
    public class Lua
    {
        static Lua()
        {
            // CLR objects handed to scripts are usable there without registering each type.
            UserData.RegistrationPolicy = InteropRegistrationPolicy.Automatic;
        }

        public LuaGlobal CreateEnvironment()
        {
            return new LuaGlobal(new Script());
        }
    }

    public class LuaParseException : Exception
    {
        public LuaParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// A Lua environment. Used as dynamic: setting a member sets a global, invoking a member calls
    /// the global function of that name.
    /// </summary>
    public class LuaGlobal : DynamicObject
    {
        private readonly Script script;

        internal LuaGlobal(Script script)
        {
            this.script = script;
        }

        /// <summary>
        /// Runs a script file. A missing file throws FileNotFoundException, a syntax error
        /// LuaParseException.
        /// </summary>
        public void DoChunk(string fileName)
        {
            string code = File.ReadAllText(fileName);
            try
            {
                script.DoString(code, null, fileName);
            }
            catch (SyntaxErrorException e)
            {
                throw new LuaParseException(e.DecoratedMessage ?? e.Message, e);
            }
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            Delegate d = value as Delegate;
            script.Globals[binder.Name] = d != null
                ? DynValue.NewCallback((context, args) => Call(d, args), binder.Name)
                : DynValue.FromObject(script, value);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = new LuaResult(script.Call(script.Globals.Get(binder.Name), args));
            return true;
        }

        /// <summary>
        /// Calls a delegate from Lua. A trailing array parameter takes all the remaining arguments.
        /// </summary>
        private DynValue Call(Delegate d, CallbackArguments args)
        {
            ParameterInfo[] parameters = d.Method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (i == parameters.Length - 1 && type.IsArray)
                {
                    Array rest = Array.CreateInstance(type.GetElementType(), Math.Max(0, args.Count - i));
                    for (int j = 0; j < rest.Length; j++)
                        rest.SetValue(args[i + j].ToObject(type.GetElementType()), j);
                    values[i] = rest;
                }
                else
                    values[i] = i < args.Count ? args[i].ToObject(type) : null;
            }
            return DynValue.FromObject(script, d.DynamicInvoke(values));
        }
    }

    /// <summary>
    /// The values a Lua function returned
    /// </summary>
    public class LuaResult
    {
        private readonly DynValue value;

        internal LuaResult(DynValue value)
        {
            this.value = value;
        }

        /// <summary>
        /// The n-th value returned, null past the end
        /// </summary>
        public object this[int index]
        {
            get
            {
                if (value.Type == DataType.Tuple)
                    return index < value.Tuple.Length ? LuaTable.ToClr(value.Tuple[index]) : null;
                return index == 0 ? LuaTable.ToClr(value) : null;
            }
        }
    }

    /// <summary>
    /// A table returned from Lua
    /// </summary>
    public class LuaTable
    {
        private readonly Table table;

        internal LuaTable(Table table)
        {
            this.table = table;
        }

        public object this[object key]
        {
            get { return ToClr(table.Get(key)); }
        }

        public IEnumerable<KeyValuePair<object, object>> Values
        {
            get { return table.Pairs.Select(p => new KeyValuePair<object, object>(ToClr(p.Key), ToClr(p.Value))); }
        }

        internal static object ToClr(DynValue v)
        {
            if (v == null || v.IsNil())
                return null;
            return v.Type == DataType.Table ? new LuaTable(v.Table) : v.ToObject();
        }
    }
}
