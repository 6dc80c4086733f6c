/*
 * Builds a tutorial overlay on the battle screen. It loads a guide prefab for the given scene and
 * step, covers the back panel with opaque black texels, and cuts transparent holes over the board
 * cells or UI widgets the player should use. ShowMapGuide handles board steps: it paints holes
 * from the configured grid cells and passes the allowed cells to GameController, then adds fixed
 * rectangles for particular scene and step pairs through DrawRect. ShowOtherGuide takes a
 * rectangle from the caller instead. Every path writes into the mask texture that Start creates,
 * so Start must run before ShowMapGuide.
 */
using UnityEngine;
using Assets.Scripts.com.tortaren.app.guide;

public class MapGuideView : MonoBehaviour {
    /// <summary>
    /// Mask size in texels. Each texel stands for 4 layout units, so 180 by 320 spans 720 by 1280
    /// units centred on the origin.
    /// </summary>
    private int width = 180;
    private int height = 320;
    private Texture2D maskTexture;
    private static UIEventListener.VoidDelegate gc;

	// Use this for initialization
	void Start () {
        maskTexture = new Texture2D(width, height, TextureFormat.ARGB32, false);
        maskTexture.wrapMode = TextureWrapMode.Repeat;

        // Paired with the removal in OnDestroy, so the dispatcher never calls back into a
        // destroyed view.
        EventDispatcher.Instance().addEventListener(ModuleEvent.BATTLE_RESTART, OnClosePanel);

    }
    private void OnDestroy(){
        EventDispatcher.Instance().removeEventListener(ModuleEvent.BATTLE_RESTART, OnClosePanel);
    }
    /// <summary>
    /// The event payload is ignored; any BATTLE_RESTART removes the whole guide object, children
    /// included.
    /// </summary>
    public void OnClosePanel(EventBase eb){
       GameObject.DestroyObject(this.gameObject);
    }
    /// <summary>
    /// 显示地图引导
    /// </summary>
    public void  ShowMapGuide(int sceneID,int step){
         
        // Both panels are looked up by name, so the view's hierarchy must contain children with
        // exactly these names.
        Transform stagePanel=this.transform.Find("StagePanel");
        Transform bgPanel=this.transform.Find("BackPanel");
        UIPanel bg=bgPanel.GetComponent<UIPanel>();


        // Destroy is deferred to the end of the frame, so each child is queued by its own index.
        int childCount=stagePanel.childCount;
        for(int i=0;i<childCount;i++){
            GameObject.Destroy(stagePanel.GetChild(i).gameObject);
        }
        // The prefab path is built from the scene and step; scene 7, step 2 loads
        // "gui/guide/stage7-2".
        GameObject guideStage=ResourceManager.inst.InstantiatePrefab("gui/guide/stage"+sceneID+"-"+step,stagePanel,null);

        guideStage.SetActive(true);
        Transform guidehandTrans=guideStage.transform.Find("guidehand");
        if(guidehandTrans!=null){
            Animator hand=guidehandTrans.GetComponent<Animator>();
            // A config value of exactly 1 picks the rightward hand animation; any other value
            // plays the downward one.
            if(MapGuideConfig.IsMoveRight(sceneID,step)==1){
                hand.Play("handmoveright");
            }
            else{
                hand.Play("handmovedown");
            }
        }
            
        Transform bgTrans=guideStage.transform.Find("bg");
        if(bgTrans!=null){
            
            // Setting the prefab's bg sprite to alpha 0 keeps it invisible while the back panel
            // and its first child are shown.
            bgTrans.GetComponent<UISprite>().alpha=0;
            bgPanel.gameObject.SetActive(true);
            bgPanel.GetChild(0).gameObject.SetActive(true);

            UIPanel panel=stagePanel.GetComponent<UIPanel>();

            // The else branch clears the handler because the same panel object keeps its listener
            // from the previous step.
            if(MapGuideConfig.IsClickNext(sceneID,step)==1){
                UIEventListener.Get(panel.gameObject).onClick=delegate(GameObject button) {
                    GuideController.CheckNextMapGuide();
                };
            }
            else{
                UIEventListener.Get(panel.gameObject).onClick=null;
            }
                
        }
        else{
            bgPanel.GetChild(0).gameObject.SetActive(false);
        }

        Vector2[] holeGridPos=MapGuideConfig.GetHoleGrids(sceneID,step);
        // Holes are cut only when the stage prefab has a bg object and the config lists at least
        // one hole cell.
        if(bgTrans!=null && holeGridPos.Length>0){
            Vector2[] limitGridPos=MapGuideConfig.GetLimitGrids(sceneID,step);
            // When limit cells exist, GameController receives them instead of the hole cells, but
            // the mask is still drawn from the hole cells.
            if(limitGridPos.Length>0){
                GameController.instObj._holeGrids=limitGridPos;
            }
            else{
                GameController.instObj._holeGrids=holeGridPos;
            }
            
            Vector2[] rectPos=new Vector2[holeGridPos.Length];
            int j=0;
            // Each cell goes from board-local position to world space to root-local space, so its
            // centre can be compared with texel positions.
            foreach(Vector2 grid in holeGridPos){
                Vector2 gridPos=GameController.GetPos((int)grid.x,(int)grid.y);
                Vector2 gridPosWorld=GameController.instObj.TheBoard.TransformPoint(gridPos.x,gridPos.y,0);
                Vector2 gridPosRoot=transform.root.InverseTransformPoint(gridPosWorld.x,gridPosWorld.y,0); 
                rectPos[j++]=gridPosRoot;
            }

            // Half of gridSize on both axes widens the two corner bounds computed below: the last
            // cell's position is reduced by it and the first cell's is increased.
            Vector2 offset=new Vector2(GameController.gridSize*0.5f,GameController.gridSize*0.5f);
            Vector2 posMax=GameController.GetPos(GameController.gridSize-1,GameController.gridSize-1); 
            Vector2 posMaxWorld=GameController.instObj.TheBoard.TransformPoint(posMax.x,posMax.y,0);
            Vector2 posMaxRoot=transform.root.InverseTransformPoint(posMaxWorld.x,posMaxWorld.y,0); 


            posMaxRoot-=offset;


            Vector2 posMin=GameController.GetPos(0,0); 
            Vector2 posMinWorld=GameController.instObj.TheBoard.TransformPoint(posMin.x,posMin.y,0);
            Vector2 posMinRoot=transform.root.InverseTransformPoint(posMinWorld.x,posMinWorld.y,0); 

            posMinRoot+=offset;
            
            Color color=Color.black;
            int halfWidth=width/2;
            int halfHeight=height/2;
            
            float size=GameController.gridSize*0.5f;
            
            for(int y=0;y<height;y++){
                for(int x=0;x<width;x++){

                    bool includeRect=false;

                    // Texel to layout space: x=0,y=0 maps to (-360,-640), x=90,y=160 to (0,0), and
                    // x=179 to su=356.
                    int su=x-halfWidth;
                    int sv=y-halfHeight;
                    su*=4;
                    sv*=4;

                    // Texels outside the band between the two corner bounds skip the per-cell test
                    // and stay opaque.
                    if(su<posMaxRoot.x || su>posMinRoot.x || sv<posMaxRoot.y || sv>posMinRoot.y){
                        includeRect=false;
                    }
                    else{
                        foreach(Vector2 rect in rectPos){
                            // A hole is a square of half-side gridSize*0.5 around each cell
                            // centre; with gridSize 9, a texel within 4.5 units on both axes is
                            // cut out.
                            if(Mathf.Abs(su-rect.x)<=size && Mathf.Abs(sv-rect.y)<=size){
                                includeRect=true;
                                break;
                            }
                        }
                    }
                    
                    if(!includeRect){
                        color.a=1;
                    }
                    else{
                        color.a=0;
                    }
                    maskTexture.SetPixel(x,y,color);
                }
            }
            maskTexture.Apply();

            // Passing through None means the final assignment is always a mode change, even when
            // the panel was already in TextureMask mode.
            bg.clipTexture=maskTexture;
            bg.clipping=UIDrawCall.Clipping.None;
            bg.clipping=UIDrawCall.Clipping.TextureMask;

        }
        else{
            bg.clipping=UIDrawCall.Clipping.None;
            // Without a mask, click-next steps and the listed scene and step pairs get an empty
            // cell array; every other step gets null.
            if(MapGuideConfig.IsClickNext(sceneID,step)==1 ||
              sceneID==5 ||(sceneID==7&&step==6)||
               (sceneID==7&&step==5)||(sceneID==18&&step==2)){
                if(GameController.instObj){
                    GameController.instObj._holeGrids=new Vector2[]{}; 
                }
            }
            else{
                if(GameController.instObj){
                    GameController.instObj._holeGrids=null; 
                }
            }
        }
        // These fixed pairs convert a widget's world position into bg's local space and cut a
        // rectangle there. With the default argument, DrawRect repaints every other texel opaque,
        // which replaces any grid holes drawn above.
        if(sceneID==3 && step==1){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj.boss.transform.position);
            DrawRect(bg, bgTrans, pos, 220, 220);

            Vector3 pos2=bg.transform.InverseTransformPoint(BattleUI.instObj.bossmodle.transform.position);
            pos.y -= 100;
            // Passing false leaves all other texels untouched, so this second hole is added to the
            // first instead of replacing it.
            DrawRect(bg, bgTrans, pos2, 120, 200, false);
        }
        else if(sceneID==18 && step==2){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._UseItemPanels[2].position);
            DrawRect(bg, bgTrans, pos, 120, 120);
        }
        else if(sceneID==7 && step==5){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._UseItemPanels[0].position);
            DrawRect(bg, bgTrans, pos, 120, 120);
        }
        else if(sceneID==5 && step==1){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._UseItemPanels[1].position);
            DrawRect(bg, bgTrans, pos, 120, 120);
        }
        else if(sceneID==4 && step==3){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._SceneCounter.transform.position);
            DrawRect(bg, bgTrans, pos, 120, 120);
        }
        else if(sceneID==15 && step==1){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._SceneGoal[0].transform.position);
            pos.x+=50;pos.y-=100;
            DrawRect(bg, bgTrans, pos, 200, 180);
        }
        else if(sceneID==10 && step==2){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._SceneGoal[0].transform.position);
            pos.y-=100;
            DrawRect(bg, bgTrans, pos, 120, 120);
        }
        else if(sceneID==7 && step==2){
            // The element at (5,8) is a board cell; its world position is converted the same way
            // as the widget positions.
            Vector3 pos=GameController.instObj.GetElement(5,8).transform.position;
            Vector3 pos2=bg.transform.InverseTransformPoint(pos);
            pos2.y-=15;
            DrawRect(bg, bgTrans, pos2, 400, 100);
        }
        else if(sceneID==9999 && step==1){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj.boss.transform.position);
            DrawRect(bg, bgTrans, pos, 220, 220);
        }
        else if(sceneID==9999 && step==2){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._BossMedalPanel.transform.position);
            DrawRect(bg,bgTrans,pos,80,80);
        }
        else if(sceneID==9999 && step==3){
            Vector3 pos=bg.transform.InverseTransformPoint(BattleUI.instObj._SceneCounter.transform.position);
            DrawRect(bg, bgTrans, pos, 120, 120);
        }
        else if(sceneID==9999 && step==4){
            // Scans the board with the first GetElement argument as the outer index and cuts a
            // hole only around the first element whose role type is 5; the return stops the scan.
            for(int y=0;y<GameController.gridSize;y++){
                for(int x=0;x<GameController.gridSize;x++) {
                    Element element=GameController.instObj.GetElement(y,x);
                    if(element.mTripletRole.type==5){
                        Vector3 pos=bg.transform.InverseTransformPoint(element.transform.position);
                        DrawRect(bg, bgTrans, pos, 80, 80);
                        return;
                    }
                }
            }
        }

    }


    /// <summary>
    /// Same prefab loading as ShowMapGuide, but the hole comes from the caller's position and size,
    /// and no grid cells are passed to GameController.
    /// </summary>
    public void ShowOtherGuide(int sceneID,int step,Vector3 _position,int _width,int _height){

        // Frees the old texture and starts from a new one, so no earlier holes carry over.
        Destroy(maskTexture);
        maskTexture = new Texture2D(width, height, TextureFormat.ARGB32, false);
        maskTexture.wrapMode = TextureWrapMode.Repeat;

        Transform stagePanel=this.transform.Find("StagePanel");
        Transform bgPanel=this.transform.Find("BackPanel");
        int childCount=stagePanel.childCount;
        for(int i=0;i<childCount;i++){
            GameObject.Destroy(stagePanel.GetChild(i).gameObject);
        }
        GameObject guideStage=ResourceManager.inst.InstantiatePrefab("gui/guide/stage"+sceneID+"-"+step,stagePanel,null);
        guideStage.SetActive(true);

        Transform guidehandTrans=guideStage.transform.Find("guidehand");
        if(guidehandTrans!=null){
            Animator hand=guidehandTrans.GetComponent<Animator>();
            // Unlike ShowMapGuide, this always plays the "guidehand" animation, with no config
            // lookup.
            hand.Play("guidehand");
        }

        UIPanel bg=bgPanel.GetComponent<UIPanel>();
        Transform bgTrans=guideStage.transform.Find("bg");
        if(bgTrans!=null){
     
            bgPanel.gameObject.SetActive(true);
            // The caller's position is used as given, in the same 4-units-per-texel space that
            // DrawRect tests.
            DrawRect(bg, bgTrans, _position, _width, _height);
            
        }
        else{
            // With no bg object in the prefab, the whole back panel is hidden rather than just its
            // first child.
            bgPanel.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Cuts one transparent rectangle centred on _position into the shared mask and applies it to
    /// bgPanel. Worked example: _width 120 at x 0 gives half-width 60, so su from -60 to 60 matches
    /// columns 75 to 105, which is 31 texels.
    /// </summary>
    private void DrawRect(UIPanel bgPanel,Transform bgTransform,Vector3 _position,int _width,int _height,bool setOtherPixel=true){
        // Hides the stage prefab's bg object whenever a rectangle is drawn.
        bgTransform.gameObject.SetActive(false);
       

        Color color=Color.black;
        int halfWidth=width/2;
        int halfHeight=height/2;
        
        for(int y=0;y<height;y++){
            for(int x=0;x<width;x++){
                int su=x-halfWidth;
                int sv=y-halfHeight;
                su*=4;
                sv*=4;
                // _width/2 and _height/2 use integer division, so an odd size such as 121 gives a
                // half-extent of 60.
                if(su>=_position.x-_width/2 && su<=_position.x+_width/2 &&
                   sv>=_position.y-_height/2 && sv<=_position.y+_height/2){
                    color.a=0;
                    maskTexture.SetPixel(x,y,color);
                }
                else if(setOtherPixel){
                    color.a=1;
                    maskTexture.SetPixel(x,y,color);
                }
            }
        }
        maskTexture.Apply();
        bgPanel.clipTexture=maskTexture;
        bgPanel.clipping=UIDrawCall.Clipping.None;
        bgPanel.clipping=UIDrawCall.Clipping.TextureMask;
    }
}
