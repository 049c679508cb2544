// Stand-in for the YAML shapes of Expand World Prefabs: the public fields are the keys a file may
// use (EWP reads them with YamlDotNet's camel-case naming), a value typed as its kind.
using System.Collections.Generic;

namespace ExpandWorld.Prefab
{
    public class RuleYaml
    {
        public string condition;
        public string biomes;
        public string bannedBiomes;
        public bool day;
        public bool night;
        public float minDistance;
        public float maxDistance;
        public float minAltitude;
        public float maxAltitude;
        public float minY;
        public float maxY;
        public float minX;
        public float maxX;
        public float minZ;
        public float maxZ;
        public float minTerrainHeight;
        public float maxTerrainHeight;
        public string paint;
        public string environments;
        public string bannedEnvironments;
        public string globalKeys;
        public string bannedGlobalKeys;
        public string keys;
        public string bannedKeys;
        public string locations;
        public string bannedLocations;
        public float locationDistance;
        public string events;
        public float eventDistance;
        public string playerEvents;
        public string groups;
        public string bannedGroups;
        public bool admin;
        public List<string> filters;
        public List<string> bannedFilters;
        public float filterLimit;
        public string objectsLimit;
        public string excludePrefab;
        public float chance;
        public float weight;
        public bool fallback;
        public bool remove;
        public float removeDelay;
        public string drops;
        public string data;
        public bool injectData;
        public string owner;
        public string attach;
        public string connect;
        public string addItems;
        public string removeItems;
        public bool cancel;
        public List<string> commands;
        public List<string> log;
        public string logFile;
        public bool triggerRules;
        public string prefab;
        public string type;
        public string types;
        public List<SpawnYaml> spawn;
        public List<SpawnYaml> swap;
        public List<PokeYaml> poke;
        public List<ObjectYaml> objects;
        public List<ObjectYaml> bannedObjects;
        public List<ExecYaml> exec;
        public List<TerrainYaml> terrain;
        public List<Dictionary<string, object>> objectRpc;
        public List<Dictionary<string, object>> clientRpc;
        public string filter;
        public string bannedFilter;
        public string command;
        public string separate;
        public string terrainHeight;
        // The older ways of writing, which EWP still reads.
        public List<SpawnYaml> spawns;
        public List<SpawnYaml> swaps;
        public float spawnDelay;
        public float delay;
        public string pokes;
        public float pokeLimit;
        public string pokeParameter;
        public float pokeDelay;
    }
    public class SpawnYaml
    {
        public string prefab;
        public string pos;
        public string rot;
        public bool snap;
        public string data;
        public float delay;
        public float repeat;
        public float repeatInterval;
        public float repeatChance;
        public float chance;
        public float weight;
        public float removeDelay;
        public string owner;
        public string attach;
        public string connect;
        public bool triggerRules;
        public string condition;
        public string position;
        public string rotation;
    }
    public class PokeYaml
    {
        public string prefab;
        public string target;
        public bool self;
        public bool connected;
        public string excludePrefab;
        public string pars;
        public string parameter;
        public string data;
        public float weight;
        public float repeatChance;
        public float filterLimit;
        public bool evaluate;
        public float maxDistance;
        public float minDistance;
        public float minHeight;
        public float maxHeight;
        public string position;
        public string offset;
        public float limit;
        public bool random;
        public string condition;
        public string filter;
        public string bannedFilter;
        public float delay;
        public float chance;
        public float repeat;
        public float repeatInterval;
    }
    public class ObjectYaml
    {
        public string prefab;
        public float maxDistance;
        public float minDistance;
        public float minHeight;
        public float maxHeight;
        public string offset;
        public string excludePrefab;
        public bool self;
        public string condition;
        public string filter;
        public string bannedFilter;
        public float weight;
        public string data;
        public string position;
        public float filterLimit;
    }
    public class ExecYaml
    {
        public string command;
        public string function;
        public string condition;
        public float chance;
        public float weight;
        public float delay;
        public float repeat;
        public float repeatInterval;
        public float repeatChance;
    }
    public class TerrainYaml
    {
        public string pos;
        public bool square;
        public float levelRadius;
        public float levelOffset;
        public float raiseRadius;
        public float raisePower;
        public float raiseDelta;
        public float smoothRadius;
        public float smoothPower;
        public float paintRadius;
        public string paint;
        public bool paintHeightCheck;
        public float resetRadius;
        public float delay;
        public string position;
    }
}

namespace Data
{
    public class DataYaml
    {
        public string name;
        public string valueGroup;
        public string value;
        public List<string> values;
        public List<string> ints;
        public List<string> floats;
        public List<string> strings;
        public List<string> longs;
        public List<string> bools;
        public List<string> hashes;
        public List<string> vecs;
        public List<string> quats;
        public List<string> bytes;
        public List<Dictionary<string, object>> items;
        public Dictionary<string, object> item;
        public string containerSize;
        public string itemAmount;
        public string position;
        public string rotation;
        public string connection;
        public string persistent;
        public string distant;
        public string priority;
    }
}
