// Stand-in for the PListNet package, which the package registry does not serve: only the members
// that ContentUtil calls. The parsing is done by plist-cil (Claunia.PropertyList), and its
// dictionaries, arrays and strings are turned into the nodes below; other values stay plain PList.
using System;
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;
using PListNet.Nodes;

namespace PListNet
{
    public class PList
    {
        public static PList Load(Stream stream)
        {
            return toNode(PropertyListParser.Parse(stream));
        }

        private static PList toNode(NSObject obj)
        {
            if (obj is NSDictionary)
            {
                DictionaryNode node = new DictionaryNode();
                foreach (var pair in obj as NSDictionary)
                {
                    node.items[pair.Key] = toNode(pair.Value);
                }
                return node;
            }
            if (obj is NSArray)
            {
                ArrayNode node = new ArrayNode();
                foreach (NSObject item in obj as NSArray)
                {
                    node.items.Add(toNode(item));
                }
                return node;
            }
            if (obj is NSString)
            {
                return new StringNode((obj as NSString).Content);
            }
            return new PList();
        }
    }
}

namespace PListNet.Nodes
{
    public class DictionaryNode : PList
    {
        internal Dictionary<string, PList> items = new Dictionary<string, PList>();
        public PList this[string key]
        {
            get { return items[key]; }
        }
    }

    public class ArrayNode : PList
    {
        internal List<PList> items = new List<PList>();
        public int Count
        {
            get { return items.Count; }
        }
        public PList this[int index]
        {
            get { return items[index]; }
        }
    }

    public class StringNode : PList
    {
        public StringNode(string value)
        {
            Value = value;
        }
        public string Value { get; private set; }
    }
}
