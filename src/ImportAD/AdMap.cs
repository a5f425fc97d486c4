/*
 * Lazy lookup from an AD class name to its key attribute, class id and kind id. All three tables
 * come from one Db.LoadAdMap call, made by whichever getter first finds its own table null. An
 * unmapped class throws for the key attribute or the class id, but gives -1 for the kind id.
 */
using System;
using System.Collections.Generic;

namespace Mimerex.ImportAD
{
	class AdMap
	{

		private static Dictionary<string, string> MapKeyAdClass2AdAttr;
		private static Dictionary<string, int> MapKeyAdClass2KindId;
		private static Dictionary<string, int> MapKeyAdClass2ClassId;

		private static void Load()
		{
			Db.LoadAdMap(out MapKeyAdClass2AdAttr, out MapKeyAdClass2ClassId, out MapKeyAdClass2KindId);
		}

		public static string GetKeyAttr(string adClass)
		{
			if (MapKeyAdClass2AdAttr == null)
				Load();
			if (MapKeyAdClass2AdAttr.ContainsKey(adClass))
			{
				return MapKeyAdClass2AdAttr[adClass];
			}
			// -1 nenalezeno=>exception
			throw new Exception(string.Format("AdMap: no key AD attribute for AdClass: {0}", adClass));
		}

		public static int GetKeyKindId(string adClass)
		{
			if (MapKeyAdClass2KindId == null)
				Load();
			if (MapKeyAdClass2KindId.ContainsKey(adClass))
			{
				return MapKeyAdClass2KindId[adClass];
			}
			// -1 nenalezeno=>null
			return -1;
		}

		public static int GetKeyClassId(string adClass)
		{
			if (MapKeyAdClass2ClassId == null)
				Load();
			if (MapKeyAdClass2ClassId.ContainsKey(adClass))
			{
				return MapKeyAdClass2ClassId[adClass];
			}
			// -1 nenalezeno=>exception
			throw new Exception(string.Format("AdMap: no key class for AdClass: {0}", adClass));
		}
	}
}
