// Stand-in for the scene's seven job sites and their anchors, laid out in code.
using Mirror;
using UnityEngine;
using WeedGame.Economy;
using WeedGame.World;

namespace WeedGame.Host
{
    public static partial class SceneLayout
    {
        /// <summary>The seven job sites east of the spawn, all facing +z. A bench job's game is spawned on its
        /// Station, with the worker placed on Stand facing it; Yard work and the Sanitation route are walked.</summary>
        static partial void LayoutJobs()
        {
            Color steel = new Color(0.6f, 0.62f, 0.64f), wood = new Color(0.55f, 0.4f, 0.25f);
            // Benches: the game sits on the top (0.9 m), the worker stands in front.
            foreach (var (name, kind, x) in new[] { ("Job_Burger_A", JobKind.Grill, 40f), ("Job_Dishes", JobKind.Dishes, 48f), ("Job_Packing", JobKind.Packing, 64f) })
            {
                var bench = JobSiteAt(name, kind, new Vector3(x, 0f, 0f), new Vector3(1.6f, 0.9f, 0.8f), new Vector3(0f, 0.45f, 0f), steel);
                Anchor(bench, "Station", new Vector3(0f, 0.9f, 0f));
                Anchor(bench, "Stand", new Vector3(0f, 0f, -0.9f));
            }
            // The garage's car and the building site's wall are drawn by their games on the ground.
            var garage = JobSiteAt("Job_Garage", JobKind.Garage, new Vector3(56f, 0f, 0f), new Vector3(2.4f, 1f, 0.8f), new Vector3(0f, 0.5f, 0.7f), new Color(0.3f, 0.3f, 0.35f));
            Anchor(garage, "Station", Vector3.zero);
            Anchor(garage, "Stand", new Vector3(0f, 0f, -1.1f));
            var brick = JobSiteAt("Job_Construction", JobKind.Construction, new Vector3(72f, 0f, 0f), new Vector3(2f, 0.5f, 0.4f), new Vector3(0f, 0.25f, 0.6f), new Color(0.6f, 0.6f, 0.58f));
            Anchor(brick, "Station", Vector3.zero);
            Anchor(brick, "Stand", new Vector3(0f, 0f, -0.8f));

            // Yard: a sign post at the lawn's corner; the lawn's scale is its size (16 x 12 cells), the hedge beyond it.
            var yard = JobSiteAt("Job_Yard", JobKind.YardWork, new Vector3(82f, 0f, 0f), new Vector3(0.3f, 1.6f, 0.3f), new Vector3(-4.6f, 0.8f, 1f), wood);
            Anchor(yard, "Lawn", new Vector3(0f, 0f, 5f)).localScale = new Vector3(8f, 1f, 6f);
            Anchor(yard, "Hedge", new Vector3(0f, 0f, 10.5f));

            // Sanitation: the depot booth; the truck drives the Route past two Stops (each with its bins) and back
            // in the yard the recycling is sorted at the belt (Sort), worked from SortStand.
            var depot = JobSiteAt("Job_Sanitation", JobKind.Sanitation, new Vector3(96f, 0f, 0f), new Vector3(2f, 2.2f, 2f), new Vector3(0f, 1.1f, 0f), new Color(0.2f, 0.45f, 0.28f));
            var route = Anchor(depot, "Route", Vector3.zero);
            foreach (var p in new[] { new Vector3(-4f, 0f, 4f), new Vector3(-4f, 0f, 44f), new Vector3(8f, 0f, 44f) }) Anchor(route, "Waypoint", p);
            var stops = Anchor(depot, "Stops", Vector3.zero);
            foreach (float z in new[] { 14f, 30f })
            {
                var stop = Anchor(stops, "Stop", new Vector3(-2.2f, 0f, z));
                Anchor(stop, "Bin", new Vector3(0.8f, 0f, -0.6f));
                Anchor(stop, "Bin", new Vector3(0.8f, 0f, 0.6f));
            }
            var sort = Anchor(depot, "Sort", new Vector3(4f, 0.9f, -3f));
            DecorCatalog.Prim(PrimitiveType.Cube, sort, new Vector3(0f, -0.45f, 0f), new Vector3(1.4f, 0.9f, 0.7f), steel);
            Anchor(depot, "SortStand", new Vector3(4f, 0f, -3.8f));
        }

        /// <summary>A networked JobSite of that kind with its [E] collider (drawn as a block) and its ring marker.</summary>
        static Transform JobSiteAt(string name, JobKind kind, Vector3 pos, Vector3 size, Vector3 center, Color color)
        {
            var go = Obj(name, pos);
            Add<NetworkIdentity>(go);
            Box(go, size, center);
            DecorCatalog.Prim(PrimitiveType.Cube, go.transform, center, size, color);
            DecorCatalog.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(center.x, 0.01f, center.z - size.z * 0.5f - 0.9f), new Vector3(1.2f, 0.01f, 1.2f), new Color(1f, 0.8f, 0.3f)).name = "Ring";
            Add<JobSite>(go, ("kind", kind));
            return go.transform;
        }
    }
}
