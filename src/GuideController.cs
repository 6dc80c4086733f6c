using System.Collections;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.com.tortaren.app.guide
{
    /// <summary>Steps through the guide of the battle's stage, as config/mapguide.json lists it.</summary>
    public class GuideController
    {
        public static bool IsShowBossGuide;
        private static MapGuideView view;
        private static int sceneID;
        private static int step;

        /// <summary>Shows step 1 of the stage's guide, if it has one (stage 9999 only while IsShowBossGuide).</summary>
        public static IEnumerator ShowFirstMapGuide()
        {
            sceneID = GameController.SceneID;
            step = 1;
            if (!MapGuideConfig.HasStep(sceneID, step) || (sceneID == 9999 && !IsShowBossGuide)) yield break;
            view = ResourceManager.inst.InstantiatePrefab("gui/guide/mapguide", GameController.instObj.transform).GetComponent<MapGuideView>();
            // MapGuideView makes its mask in Start, before the next frame.
            yield return null;
            view.ShowMapGuide(sceneID, step);
        }

        /// <summary>Shows the next step; after the last, closes the guide and lets the board accept every cell.</summary>
        public static void CheckNextMapGuide()
        {
            step++;
            if (MapGuideConfig.HasStep(sceneID, step))
            {
                view.ShowMapGuide(sceneID, step);
                return;
            }
            Object.Destroy(view.gameObject);
            GameController.instObj._holeGrids = null;
        }
    }

    /// <summary>A guide step of config/mapguide.json; cells are [x, y] pairs.</summary>
    public class MapGuideConfig
    {
        public int scene;
        public int step;
        public int moveRight;
        public int clickNext;
        public int[][] holes;
        public int[][] limits;
        private static MapGuideConfig[] configs;

        private static MapGuideConfig Get(int sceneID, int step)
        {
            if (configs == null) configs = ResourceManager.LoadConfig<MapGuideConfig[]>("mapguide");
            return configs.FirstOrDefault(c => c.scene == sceneID && c.step == step);
        }

        public static bool HasStep(int sceneID, int step)
        {
            return Get(sceneID, step) != null;
        }

        public static int IsMoveRight(int sceneID, int step)
        {
            return Get(sceneID, step).moveRight;
        }

        public static int IsClickNext(int sceneID, int step)
        {
            return Get(sceneID, step).clickNext;
        }

        /// <summary>The cells the mask opens; empty when none.</summary>
        public static Vector2[] GetHoleGrids(int sceneID, int step)
        {
            return Get(sceneID, step).holes.Select(c => new Vector2(c[0], c[1])).ToArray();
        }

        /// <summary>The cells the board accepts, where they differ from the holes; empty when none.</summary>
        public static Vector2[] GetLimitGrids(int sceneID, int step)
        {
            return Get(sceneID, step).limits.Select(c => new Vector2(c[0], c[1])).ToArray();
        }
    }
}
