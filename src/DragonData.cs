/*
 * Serializable mesh data: named meshes stored as flat vertex, UV and triangle arrays.
 */
namespace TobiramaSenju{
 [System.Serializable]
 public class DragonData{
  public DragonMesh[] meshes;
 }
 [System.Serializable]
 public class DragonMesh{
  public string name;
  public float[] v;
  public float[] uv;
  public int[] tri;
 }
}
