// Stand-in for Windows' WMI (System.Management), which Mono does not implement: answers the
// installer's "SELECT ... FROM Class [WHERE Prop = value]" queries from machine.txt, the simulated
// machine in the working folder (its format: the project's README).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementException : Exception
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementObjectSearcher
	{
		private readonly string m_Query;

		public ManagementObjectSearcher(string queryString)
		{
			m_Query = queryString;
		}

		/// <summary>
		/// The scope is ignored here, whereas System.Management runs the query in the WMI namespace
		/// it names.
		/// </summary>
		public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

		public ManagementObjectCollection Get()
		{
			Match query = Regex.Match(m_Query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
			if (!query.Success)
				throw new ManagementException("Invalid query");
			if (!File.Exists("machine.txt"))
				throw new ManagementException("machine.txt not found");

			var objects = new ManagementObjectCollection();
			foreach (string line in File.ReadAllLines("machine.txt"))
			{
				string[] fields = line.Split('\t');
				if (line.StartsWith("#") || !fields[0].Equals(query.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
					continue;

				var properties = new PropertyDataCollection();
				for (int i = 1; i < fields.Length; i++)
				{
					int equals = fields[i].IndexOf('=');
					if (equals > 0)
						properties.Values[fields[i].Substring(0, equals)] = (equals + 1 < fields[i].Length) ? fields[i].Substring(equals + 1) : null;
				}

				if (!query.Groups[2].Success || string.Equals(properties[query.Groups[2].Value].Value as string, query.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
					objects.Objects.Add(new ManagementObject(properties));
			}
			return objects;
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		internal readonly List<ManagementObject> Objects = new List<ManagementObject>();

		public IEnumerator GetEnumerator()
		{
			return Objects.GetEnumerator();
		}
	}

	public class ManagementObject
	{
		public PropertyDataCollection Properties { get; }

		internal ManagementObject(PropertyDataCollection properties)
		{
			Properties = properties;
		}

		public object this[string propertyName] => Properties[propertyName].Value;
	}

	public class PropertyDataCollection
	{
		internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// A missing property gives a null value in this stub, unlike System.Management, which
		/// throws a ManagementException.
		/// </summary>
		public PropertyData this[string propertyName] => new PropertyData(Values.TryGetValue(propertyName, out string value) ? value : null);
	}

	public class PropertyData
	{
		/// <summary>
		/// Values here are only strings or null, unlike WMI's typed values such as integers.
		/// </summary>
		public object Value { get; }

		internal PropertyData(string value)
		{
			Value = value;
		}
	}
}
