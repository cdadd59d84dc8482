/*
 * Base behaviour for one onboarding step. It holds configured lists of messages, conversations and
 * cutscenes, and turns them into UI under the onboarding layer of whichever of Game or FrontEnd
 * exists. Subclasses implement SendEvent, and the helpers here step through the lists with
 * counters that are advanced after each read. Every frame, Update and LateUpdate hide or show the
 * live message depending on whether the shop, an info box or the letterbox is active. LateUpdate
 * also keeps the tap and focus pointers on their targets. The tap, focus and drag indicators are
 * borrowed from pools on the OnboardingManager and given back to them, and the manager is also
 * told which message and conversation are active.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

namespace Onboarding
{
  /// <summary>
  /// Derives from ConfigResource, so the JsonProperty fields below are read through
  /// Newtonsoft.Json, and the step references are handled by the listed ConfigResource converters.
  /// </summary>
  [AdvancedInspector.AdvancedInspector( InspectDefaultItems = true )]
  abstract public class OnboardingStep : ConfigResource
  {
    /// <summary>
    /// Configuration for one pop-up message, read by CreateMessage, which instantiates UIPrefab and
    /// applies the other fields to the spawned OnboardingMessageUI.
    /// </summary>
    [Serializable]
    
    public class OnboardingMessage
    {
      public OnboardingMessageUI UIPrefab;

      /// <summary>
      /// Prefabs spawned with the message; when ExtraUIElementsGoInBody is set they go into the
      /// body's extra-elements container, otherwise directly under the message root.
      /// </summary>
      public List<GameObject> ExtraUIElements;
      public bool ExtraUIElementsGoInBody;
      
      /// <summary>
      /// Candidate preferred width for the body's LayoutElement, used only when the body has one.
      /// </summary>
      public float             OverrideWidth;
      /// <summary>
      /// Anchored position for the message container; Vector2.zero means the prefab's own position
      /// is kept, so an override of exactly (0,0) cannot be expressed.
      /// </summary>
      public Vector2           OverridePos;
      
      /// <summary>
      /// Passed through Localise() before it is shown.
      /// </summary>
      public string            BodyText;
      /// <summary>
      /// When false, CreateMessage removes the OK button's Button component and the TapAnywhere
      /// object and hides the button, so the OK listener added by CreateMessageUI has nothing to
      /// fire it.
      /// </summary>
      public bool              OkButton = false;
      /// <summary>
      /// When set, clicking OK opens the message at CurrentMessage instead of calling the caller's
      /// callback.
      /// </summary>
      public bool              ChainNextMessage = false;
      /// <summary>
      /// Sets the dimmer alpha to 0.75 instead of 0, and keeps the OK button's Image and
      /// CanvasRenderer even when OkButton is false.
      /// </summary>
      public bool              UseDimmer = false;
      /// <summary>
      /// Turns the letterbox on rather than off when the message is created; the message stays
      /// hidden until the letterbox is fully in that state.
      /// </summary>
      public bool              LetterBox = false;
      public ENarrator         Narrator;
      public Sprite Background;
    }

    /// <summary>
    /// One conversation's items and flags, passed straight to ConversationUI.Init by
    /// CreateConversationUI.
    /// </summary>
    [Serializable]
    public class ConversationList
    {
      public bool ExplicitClose;
      public bool TV;
      public List<ConversationUI.Item> Items;
    }

    /// <summary>
    /// Root of the message on screen; non-null means a message exists, even while
    /// UpdateUIActivation has it deactivated.
    /// </summary>
    protected GameObject     UIElementInstance;
    /// <summary>
    /// Component on that root; cleared together with it in DestroyUIElement.
    /// </summary>
    protected OnboardingMessageUI OnboardingMessageUIInstance;

    public List<OnboardingMessage> Messages;
    /// <summary>
    /// Index of the next message to show; CreateNextMessageUI reads it and then increments it, so
    /// after showing message n it holds n+1.
    /// </summary>
    [HideInInspector] public int CurrentMessage = 0;

    /// <summary>
    /// Conversations indexed by CurrentConversation, which CreateNextConversation reads and then
    /// increments.
    /// </summary>
    public List<ConversationList> Converstations;
    /// <summary>
    /// Prefabs that PlayCutscene instantiates by index.
    /// </summary>
    public List<CutsceneInterface> Cutscenes;
    [HideInInspector] public int CurrentConversation = 0;

    /// <summary>
    /// Per-step strings that AddStrings copies into the OnboardingManager.
    /// </summary>
    [AdvancedInspector.Inspect]
    [AdvancedInspector.Expandable]
    public OnboardingManager.OnboardingStringDictionary Strings;
    
    [JsonProperty( "followOnSteps" )]
    [JsonConverter( typeof(ConfigResourceListConverter) )]
    public List<OnboardingStep> FollowOnSteps;

    [JsonProperty( "mustAlsoCompleteSteps" )]
    [JsonConverter( typeof(ConfigResourceListConverter) )]
    public List<OnboardingStep> MustAlsoCompleteSteps;

    [JsonProperty]
    [JsonConverter( typeof(ConfigResourceConverter) )]
    public OnboardingStep requiredActiveStep;

    [JsonProperty]
    public bool analyticsStep;

    [JsonProperty]
    public string tutorialType;
    [JsonProperty]
    public string tutorialDescription;
    [JsonProperty]
    public bool isFinal;

    /// <summary>
    /// State names that report a sub-step to Analytics when entered, using the name's position in
    /// this list as the sub-step index.
    /// </summary>
    public List<string> stateMachineAnalytics;

    /// <summary>
    /// Each concrete step decides how to react to a named event and what its return value means.
    /// </summary>
    abstract public bool SendEvent( string e );

    public bool IsShowingOnboardingMessage()
    {
      // Tests the root's existence, not whether it is currently active.
      return UIElementInstance != null;
    }

    public bool ForceActivation
    {
      get;
      set;
    }

    /// <summary>
    /// By default, OK forwards an "OK" event to the StateMachine component fetched in Awake.
    /// </summary>
    virtual protected void OnClickOk()
    {
      SM.SendEvent( "OK" );
    }

    protected StateMachine SM;

    /// <summary>
    /// Pooled tap pointer and the state it follows; UpdateTapTarget repositions it in every
    /// LateUpdate and returns it to the pool once TapTarget is gone.
    /// </summary>
    protected GameObject Tapper;
    protected Transform TapTarget;
    /// <summary>
    /// Added to the target position; in world-space mode it is added to the converted UI position
    /// instead.
    /// </summary>
    Vector3 TapOffset;
    bool    TapWorldSpace;

    protected override void Awake()
    {
      base.Awake();
      // A StateMachine is needed on the same GameObject; OnClickOk and TapDungeonInList
      // dereference this field.
      SM = GetComponent<StateMachine>();
    }

    /// <summary>
    /// Overridable gates; by default the message is hidden while the shop or an info box is open.
    /// </summary>
    virtual public bool AllowUIDuringShop
    {
      get
      {
        return false;
      }
    }

    virtual public bool AllowUIDuringInfoBox
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// LateUpdate runs after every Update, so the pointers follow positions that moved this frame;
    /// UI activation is checked here as well as in Update.
    /// </summary>
    virtual protected void LateUpdate()
    {
      UpdateUIActivation();
      UpdateTapTarget();
      UpdateFocus();
    }

    virtual protected void Update()
    {
      UpdateUIActivation();
    }

    /// <summary>
    /// Sets the message's visibility in priority order: shop open, then info box, then letterbox
    /// still moving, otherwise shown.
    /// </summary>
    void UpdateUIActivation()
    {
      if( UIElementInstance )
      {
        if( Singleton<ShopUI>.Instance && !AllowUIDuringShop )
        {
          UIElementInstance.SetActive( false );
          return;
        }
        else if( InfoBoxUI.Instance && !AllowUIDuringInfoBox )
        {
          UIElementInstance.SetActive( false );
          return;
        }
        else if( Singleton<LetterBox>.Instance && OnboardingMessageUIInstance && CurrentMessage > 0 )
        {
          // CurrentMessage-1 is the message on screen after CreateNextMessageUI's increment; for
          // example, showing message 0 leaves CurrentMessage at 1, so Messages[0].LetterBox is
          // checked, and the CurrentMessage > 0 test keeps the index at zero or above.
          if( Messages[ CurrentMessage-1 ].LetterBox &&
              Singleton<LetterBox>.Instance.IsFullyOn() == false )
          {
            UIElementInstance.SetActive( false );
          }
          else if( !Messages[ CurrentMessage-1 ].LetterBox &&
              Singleton<LetterBox>.Instance.IsFullyOff() == false )
          {
            UIElementInstance.SetActive( false );
          }
          else
          {
            UIElementInstance.SetActive( true );            
          }
        }
        else
        {
          UIElementInstance.SetActive( true );
        }
      }
    }

    /// <summary>
    /// By default no event requires this step to complete; ReplayDungeonLocked overrides this for a
    /// specific event name.
    /// </summary>
    virtual public bool NeedsToComplete( string e )
    {
      return false;
    }

    /// <summary>
    /// Passing false to SetParent keeps the prefab's local transform values relative to the
    /// container rather than its world placement.
    /// </summary>
    protected GameObject CreateUI( GameObject prefab, Transform container )
    {
      GameObject go = Instantiate<GameObject>( prefab );
      go.transform.SetParent( container, false );
      return go;
    }
    
    virtual public void OnStateMachineStateChange( StateMachine.StateChange change )
    {
      // Matches the new state name against stateMachineAnalytics and, on a hit, reports the first
      // index of that name; with the list [Intro, Tap], entering Tap reports index 1.
      var found = stateMachineAnalytics.Find( x => x == change.To );
      if( found != null )
      {
        Analytics.OnCompleteOnboardingSubStep( this, stateMachineAnalytics.IndexOf( found ), found );
      }
    }

    /// <summary>
    /// Clears both local references and the manager's ActiveMessage even when no message existed.
    /// </summary>
    protected void DestroyUIElement()
    {
      if( UIElementInstance != null )
      {
        GameObject.Destroy( UIElementInstance );
        UIElementInstance = null;
      }

      SingletonConfig<OnboardingManager>.Instance.ActiveMessage = null;
      OnboardingMessageUIInstance = null;
    }

    /// <summary>
    /// Builds message message_i under container: spawns the prefab, sets the letterbox, registers
    /// the message with the manager and runs the show animations, then applies the per-message
    /// config; an index at or beyond Count returns null and creates nothing.
    /// </summary>
    protected OnboardingMessageUI CreateMessage( int message_i, Transform container )
    {
      if( Messages.Count > 0 && message_i < Messages.Count )
      {
        UIElementInstance = CreateUI( Messages[ message_i ].UIPrefab.gameObject,
                                       container );

        // Starts the letterbox moving toward this message's setting; UpdateUIActivation keeps the
        // message hidden until the move completes.
        if( Singleton<LetterBox>.Instance )
        {
          if( Messages[ message_i ].LetterBox )
          {
            Singleton<LetterBox>.Instance.TurnOn( false );
          }
          else
          {
            Singleton<LetterBox>.Instance.TurnOff( false );
          }
        }

        OnboardingMessageUI onboarding_message = UIElementInstance.GetComponent<OnboardingMessageUI>();
        OnboardingMessageUIInstance = onboarding_message;
        // A fresh list per message means Show/HideExtraUIElements only touch this message's
        // extras.
        onboarding_message.ExtraUIElementInstances = new List<GameObject>();
        SingletonConfig<OnboardingManager>.Instance.ActiveMessage = onboarding_message;

        // Every UIShowHide in the spawned hierarchy is initialised and shown before the config
        // below is applied.
        UIShowHide[] show_and_hides = UIElementInstance.GetComponentsInChildren<UIShowHide>();
        foreach( UIShowHide show_and_hide in show_and_hides )
        {
          show_and_hide.Initialise();
          show_and_hide.Show();
        }

        if( Singleton<LetterBox>.Instance && OnboardingMessageUIInstance && CurrentMessage > 0 )
        {
          if( Messages[ message_i ].LetterBox &&
              Singleton<LetterBox>.Instance.IsFullyOn() == false )
          {
            UIElementInstance.SetActive( false );
          }
          else if( !Messages[ message_i ].LetterBox &&
              Singleton<LetterBox>.Instance.IsFullyOff() == false )
          {
            UIElementInstance.SetActive( false );
          }
        }

        if( onboarding_message )
        {
          foreach( GameObject extra_ui_element in Messages[ message_i ].ExtraUIElements )
          {
            GameObject instance = null;
            instance = GameObject.Instantiate<GameObject>( extra_ui_element );

            if( Messages[ message_i ].ExtraUIElementsGoInBody )
            {
              instance.transform.SetParent( onboarding_message.MessageBodyExtraElementsContainer, false );
            }
            else
            {
              instance.transform.SetParent( onboarding_message.transform, false );
            }
            
            onboarding_message.ExtraUIElementInstances.Add( instance );
          }

          // Image and CanvasRenderer are removed only when no dimmer is used; with a dimmer they
          // stay on the button object, which is still deactivated.
          if( Messages[ message_i ].OkButton == false )
          {
            if( Messages[ message_i ].UseDimmer == false )
            {
              Destroy( onboarding_message.OkButton.GetComponent<UnityEngine.UI.Image>() );
              Destroy( onboarding_message.OkButton.GetComponent<CanvasRenderer>() );
            }

            Destroy( onboarding_message.TapAnywhere );
            Destroy( onboarding_message.OkButton.GetComponent<UnityEngine.UI.Button>() );
            onboarding_message.OkButton.gameObject.SetActive( false );
          }

          // Color is a struct, so it is copied, changed and assigned back; alpha becomes 0.75 with
          // the dimmer and 0 without it.
          Color c = onboarding_message.Dimmer.color;
          c.a = Messages[ message_i ].UseDimmer ? 0.75f : 0.0f;
          onboarding_message.Dimmer.color = c;

          onboarding_message.MessageBody.text = Messages[ message_i ].BodyText.Localise();

          UnityEngine.UI.LayoutElement layout_element = onboarding_message.MessageBody.GetComponent<UnityEngine.UI.LayoutElement>();
          if( layout_element && Messages[ message_i ].OverrideWidth > message_i )
          {
            layout_element.preferredWidth = Messages[ message_i ].OverrideWidth;
          }

          if( Messages[ message_i ].OverridePos != Vector2.zero )
          {
            var rt = onboarding_message.Container.transform as RectTransform;
            rt.anchoredPosition = Messages[ message_i ].OverridePos;
          }

          return onboarding_message;
        }
      }

      return null;
    }

    /// <summary>
    /// Equivalent to CurrentMessage &lt; Count; with 3 messages it is true for 0, 1 and 2 and false
    /// at 3.
    /// </summary>
    protected bool HasNextMessage()
    {
      return Messages.Count > 0
        && CurrentMessage + 1 <= Messages.Count;
    }

    /// <summary>
    /// The counter advances even when creation fails, so a failed index is skipped on the next
    /// call.
    /// </summary>
    protected OnboardingMessageUI CreateNextMessageUI( Action on_click_ok = null )
    {
      return CreateMessageUI( CurrentMessage++, on_click_ok );
    }

    /// <summary>
    /// Replaces any existing message, finds the onboarding layer (Game first, then FrontEnd),
    /// builds the message and wires its OK button; it logs and returns null when there is no layer
    /// or no such message.
    /// </summary>
    protected OnboardingMessageUI CreateMessageUI( int message_i, Action on_click_ok = null )
    {
      DestroyUIElement();

      Transform ui_container = null;
      
      if( Game.Instance )
      {
        ui_container = Game.Instance.OnboardingUILayer;
      }
      else if( FrontEnd.Instance )
      {
        ui_container = FrontEnd.Instance.OnboardingUILayer;
      }

      if( ui_container )
      {
        OnboardingMessageUI onboardingMessageUI = CreateMessage( message_i, ui_container );

        if( onboardingMessageUI )
        {
          if( onboardingMessageUI.OkButton )
          {
            // A chained message passes on_click_ok on to the next message instead of calling it,
            // so the callback fires only from an unchained message; with messages 0 (chained) and
            // 1, OK on 0 shows 1 and OK on 1 calls on_click_ok.
            if( Messages[ message_i ].ChainNextMessage )
            {
              onboardingMessageUI.OkButton.onClick.AddListener( () =>
              { 
                CreateNextMessageUI( on_click_ok ); 
              } );
            }
            else
            {
              onboardingMessageUI.OkButton.onClick.AddListener( () =>
              { 
                if( on_click_ok != null )
                {
                  on_click_ok();
                }
              } );
            }
          }
        }
        else
        {
          Debug.LogError( "Trying to create next message (" + message_i + ") but there isnt one..." );
        }

        return onboardingMessageUI;
      }
      else
      {
        Debug.LogError( "Unable to find canvas to create onbording ui..." );
      }

      return null;
    }

    /// <summary>
    /// Same test as HasNextMessage, applied to the conversation list and CurrentConversation.
    /// </summary>
    protected bool HasNextConversation()
    {
      return Converstations.Count > 0 
        && CurrentConversation + 1 <= Converstations.Count;
    }

    /// <summary>
    /// Takes a conversation UI from the manager's pool, marks it as the active conversation and
    /// starts it; the close callback returns it to the pool and clears ActiveConversation before
    /// calling on_click_ok, so no conversation is active inside that callback.
    /// </summary>
    protected ConversationUI CreateConversationUI( int conversation_i, Action on_click_ok = null, Action<int> onAdvance = null )
    {
      GameObject go = SingletonConfig<OnboardingManager>.Instance.GetPooledUI( SingletonConfig<OnboardingManager>.Instance.ConversationUIPrefab );
      ConversationUI convo_ui = go.GetComponent<ConversationUI>();

      if( convo_ui )
      {
        SingletonConfig<OnboardingManager>.Instance.ActiveConversation = convo_ui;

        convo_ui.Init( Converstations[ conversation_i ].Items, 
                        Converstations[ conversation_i ].TV, 
                        Converstations[ conversation_i ].ExplicitClose,
                        () =>
                        {
                          SingletonConfig<OnboardingManager>.Instance.ReturnPooledUI( go );
                          SingletonConfig<OnboardingManager>.Instance.ActiveConversation = null;
                          if( on_click_ok != null )
                          {
                            on_click_ok();
                          }
                        }, onAdvance );
      }

      return convo_ui;
    }

    /// <summary>
    /// Spawns a copy of cutscene i and gives it on_complete as its finish callback; when i is at or
    /// beyond Count, an error is logged and on_complete is not called.
    /// </summary>
    protected void PlayCutscene( int i, Action on_complete )
    {
      if( Cutscenes.Count > i )
      {
        GameObject instance = GameObject.Instantiate<GameObject>( Cutscenes[ i ].gameObject ); 

        CutsceneInterface cutscene = instance.GetComponent<CutsceneInterface>();
        if( cutscene )
        {
          cutscene.OnCompleteAction = on_complete;
        }
      }
      else
      {
        Debug.LogError( "Cutscene out of range: " + i, gameObject );
      }
    }

    /// <summary>
    /// Reads CurrentConversation and then increments it, the same pattern CreateNextMessageUI uses
    /// for messages.
    /// </summary>
    protected ConversationUI CreateNextConversation( Action on_click_ok, Action<int> onAdvance = null )
    {
      return CreateConversationUI( CurrentConversation++, on_click_ok, onAdvance );
    }
    
    /// <summary>
    /// Toggles the extras spawned by CreateMessage for the current message; does nothing when no
    /// message is shown.
    /// </summary>
    public void ShowExtraUIElements()
    {
      if( OnboardingMessageUIInstance )
      {
        foreach( GameObject extra_ui_element in OnboardingMessageUIInstance.ExtraUIElementInstances )
        {
          extra_ui_element.SetActive( true );
        }
      }
    }

    public void HideExtraUIElements()
    {
      if( OnboardingMessageUIInstance )
      {
        foreach( GameObject extra_ui_element in OnboardingMessageUIInstance.ExtraUIElementInstances )
        {
          extra_ui_element.SetActive( false );
        }
      }
    }

    /// <summary>
    /// Copies each key/value pair into the OnboardingManager's string table; a null dictionary adds
    /// nothing.
    /// </summary>
    public void AddStrings()
    {
      if( Strings != null )
      {
        foreach( var key in Strings.Keys )
        {
          SingletonConfig<OnboardingManager>.Instance.AddString( key, Strings[ key ] );
        }
      }
    }

    /// <summary>
    /// Greys out go, adding a UIDesaturate if it has none. It also makes the first Button found on
    /// go or its children (including inactive ones) non-interactable, plus any Toggle on go itself.
    /// </summary>
    protected void DisableButton( GameObject go )
    {
      UIDesaturate desat = go.GetComponent<UIDesaturate>();
      if( desat == null )
      {
        desat = go.AddComponent<UIDesaturate>();
      }

      desat.SetDesaturation( 1.0f );

      UnityEngine.UI.Button[] buttons = go.GetComponentsInChildren<UnityEngine.UI.Button>( true );

      if( buttons.Length > 0 )
      {
        buttons[ 0 ].interactable = false;
      }

      UnityEngine.UI.Toggle toggle = go.GetComponent<UnityEngine.UI.Toggle>();
      if( toggle )
      {
        toggle.interactable = false;
      }
    }

    /// <summary>
    /// Restores the desaturation and the first Button; it does not add a UIDesaturate when one is
    /// missing.
    /// </summary>
    protected void EnableButton( GameObject go )
    {
      UIDesaturate desat = go.GetComponent<UIDesaturate>();
      if( desat )
      {
        desat.SetDesaturation( 0.0f );
      }

      UnityEngine.UI.Button[] buttons = go.GetComponentsInChildren<UnityEngine.UI.Button>( true );

      if( buttons.Length > 0 )
      {
        buttons[ 0 ].interactable = true;
      }
    }

    /// <summary>
    /// The store and missions side buttons get a FrontEnd side-button highlight; any other object
    /// gets a UIPulse component, added only if it has none.
    /// </summary>
    protected void AddPulse( GameObject go )
    {
      if ( FrontEnd.Instance && go == MapHeaderUI.Instance.store )
      {
          FrontEnd.Instance.CreateSideButtonHightlight( MapHeaderUI.Instance.store );
      }
      else if ( FrontEnd.Instance && go == FrontEnd.Instance.missionsSideButton )
      {
           FrontEnd.Instance.CreateSideButtonHightlight( FrontEnd.Instance.missionsSideButton );
      }

      else
      {
            UIPulse ui_pulse = go.GetComponent<UIPulse>();
            if( ui_pulse == null )
            {
              ui_pulse = go.AddComponent<UIPulse>();
            }
        
      }
      
    }

    /// <summary>
    /// Undoes AddPulse with the same branching; an object without a UIPulse is left as it is.
    /// </summary>
    protected void RemovePulse( GameObject go )
    {
      if ( FrontEnd.Instance && go == MapHeaderUI.Instance.store )
      {
        FrontEnd.Instance.DestroySideButtonHightlight( MapHeaderUI.Instance.store );
      }
      else if ( FrontEnd.Instance && go == FrontEnd.Instance.missionsSideButton)
      {
        FrontEnd.Instance.DestroySideButtonHightlight( FrontEnd.Instance.missionsSideButton );        
      }

     else  
     {
        UIPulse ui_pulse = go.GetComponent<UIPulse>();
        if ( ui_pulse != null )
        {
          ui_pulse.Remove();
        }
      } 
    }

    /// <summary>
    /// Screen-space pointer with no offset.
    /// </summary>
    protected void CreateTapHere( GameObject go )
    {
      CreateTapHere(go, false, Vector3.zero);
    }

    /// <summary>
    /// Replaces any existing pointer with a pooled tap indicator on the onboarding layer and
    /// records the target, offset and mode so LateUpdate keeps it on the target; Game or FrontEnd
    /// must provide the layer.
    /// </summary>
    protected void CreateTapHere( GameObject go, bool world_space, Vector3 offset )
    {
      DestroyTapHere();

      Transform ui_container = null;
      
      if( Game.Instance )
      {
        ui_container = Game.Instance.OnboardingUILayer;
      }
      else if( FrontEnd.Instance )
      {
        ui_container = FrontEnd.Instance.OnboardingUILayer;
      }

      Tapper = SingletonConfig<OnboardingManager>.Instance.GetPooledUI( SingletonConfig<OnboardingManager>.Instance.TapIndicator );
      Tapper.transform.SetParent( ui_container.transform, false );

      TapTarget = go.transform;
      TapOffset = offset;
      TapWorldSpace = world_space;
      // Places the pointer immediately instead of waiting for the next LateUpdate.
      UpdateTapTarget();
    }

    /// <summary>
    /// World-space targets are converted with Game.WorldPosToUI and set as anchoredPosition,
    /// keeping the previous position when conversion fails; other targets copy the transform
    /// position plus the offset. Once the target is destroyed, the pointer goes back to the pool.
    /// </summary>
    private void UpdateTapTarget()
    {
      if( TapTarget != null )
      {
        if( Tapper != null )
        {
          if( TapWorldSpace )
          {
            Vector3 screenPos = Vector3.zero;
            if( Game.WorldPosToUI( TapTarget.position, ref screenPos ) )
            {
              ( Tapper.transform as RectTransform ).anchoredPosition = screenPos + TapOffset;
            }
          }
          else
          {
            Tapper.transform.position = TapTarget.position + TapOffset;
          } 
        }
      }
      else if( Tapper )
      {
        DestroyTapHere();
      }
    }

    /// <summary>
    /// Points at the sidebar's heroes button when the sidebar is showing, otherwise at the main
    /// heroes button offset by (-50,-50); the TapTarget checks mean repeated calls do not recreate
    /// a pointer that is already on that button.
    /// </summary>
    protected void CreateTapOnHeroesSideButton()
    {
      SideBar sideBar = FrontEnd.Instance.SideBar.GetComponent<SideBar>( );
      
      if ( sideBar.Showing )
      {
        if( TapTarget != FrontEnd.Instance.heroesSideButton.transform)
        {
          CreateTapHere(FrontEnd.Instance.heroesSideButton);
        }
      }
      else
      {
        if( TapTarget != FrontEnd.Instance.HeroesButton.transform )
        {
          CreateTapHere(FrontEnd.Instance.HeroesButton.gameObject, false, new Vector3(-50.0f, -50.0f, 0) );
        }
      }
    }

    /// <summary>
    /// Returns the pointer to the manager's pool; when the manager is gone, nothing is returned and
    /// Tapper keeps its reference.
    /// </summary>
    protected void DestroyTapHere()
    {
      if( Tapper != null && SingletonConfig<OnboardingManager>.Instance != null )
      {
        SingletonConfig<OnboardingManager>.Instance.ReturnPooledUI( Tapper );
        Tapper = null;
        
      }

    }

    /// <summary>
    /// Same follow-or-release pattern as UpdateTapTarget, for the focus indicator, using the
    /// padding recorded at creation.
    /// </summary>
    void UpdateFocus()
    {
      if( FocusRT != null )
      {
        if( FocusIndicator != null )
        {
          FocusIndicator.FocusOn( FocusRT, FocusPadding );
        }
      }
      else if( FocusIndicator )
      {
        DestroyFocusIndicator();
      }
    }

    protected void CreateFocusIndicator( RectTransform rt )
    {
      // Default padding of 20 on each axis.
      CreateFocusIndicator( rt, new Vector2( 20.0f, 20.0f ) ); 
    }

    protected void CreateFocusIndicator( RectTransform rt, Vector2 padding )
    {
      // Padding is stored before the old indicator is released; FocusRT is set last, after the
      // first FocusOn call.
      FocusPadding = padding;

      DestroyFocusIndicator();

      Transform ui_container = null;
      
      if( Game.Instance )
      {
        ui_container = Game.Instance.OnboardingUILayer;
      }
      else if( FrontEnd.Instance )
      {
        ui_container = FrontEnd.Instance.OnboardingUILayer;
      }

      GameObject go = SingletonConfig<OnboardingManager>.Instance.GetPooledUI( SingletonConfig<OnboardingManager>.Instance.FocusIndicator );
      go.transform.SetParent( ui_container.transform, false );

      FocusIndicator = go.GetComponent<UIFocus>();
      FocusIndicator.FocusOn( rt, FocusPadding );
      FocusRT = rt;
    }

    /// <summary>
    /// FocusRT is not cleared here.
    /// </summary>
    protected void DestroyFocusIndicator()
    {
      if( FocusIndicator != null && SingletonConfig<OnboardingManager>.Instance != null )
      {
        SingletonConfig<OnboardingManager>.Instance.ReturnPooledUI( FocusIndicator.gameObject );
        FocusIndicator = null;
      }
    }

    /// <summary>
    /// Pooled indicator between two RectTransforms; UpdatePos(0) places it at once, before any
    /// later update moves it.
    /// </summary>
    protected void CreateDragIndicator( RectTransform from, RectTransform to )
    {
      DestroyDragIndicator();

      Transform ui_container = null;
      
      if( Game.Instance )
      {
        ui_container = Game.Instance.OnboardingUILayer;
      }
      else if( FrontEnd.Instance )
      {
        ui_container = FrontEnd.Instance.OnboardingUILayer;
      }

      DragIndicator = SingletonConfig<OnboardingManager>.Instance.GetPooledUI( SingletonConfig<OnboardingManager>.Instance.DragIndicator );
      DragIndicator.transform.SetParent( ui_container.transform, false );

      DragIndicator ui = DragIndicator.GetComponent<DragIndicator>();
      ui.from = from;
      ui.to = to;
      ui.UpdatePos( 0.0f );
    }

    protected void DestroyDragIndicator()
    {
      if( DragIndicator != null && SingletonConfig<OnboardingManager>.Instance != null )
      {
        SingletonConfig<OnboardingManager>.Instance.ReturnPooledUI( DragIndicator.gameObject );
        DragIndicator = null;
      }
    }

    GameObject Highlighter;

    /// <summary>
    /// Spawns the highlight centred on go at 12x scale, moves it to the onboarding layer while
    /// keeping its world placement, and tweens its scale down to 1.5x over time seconds; parenting
    /// to go first is what centres it on go.
    /// </summary>
    protected void HighlightUIItem( GameObject go, float time )
    {
      Transform ui_container = null;
      
      if( Game.Instance )
      {
        ui_container = Game.Instance.OnboardingUILayer;
      }
      else if( FrontEnd.Instance )
      {
        ui_container = FrontEnd.Instance.OnboardingUILayer;
      }

      Vector3 from = Vector3.one * 12.0f;
      Vector3 to = Vector3.one * 1.5f;

      Highlighter = Instantiate( SingletonConfig<OnboardingManager>.Instance.HighlightPrefab ) as GameObject;
      Highlighter.transform.SetParent( go.transform, false );
      ( Highlighter.transform as RectTransform ).anchoredPosition = Vector3.zero;
      Highlighter.transform.localScale = from;

      Highlighter.transform.SetParent( ui_container, true );

      // iTween animates a Vector3 on this GameObject and calls UpdateHighlightScale by name on
      // each update, so that method's name and parameter type must stay as they are.
      iTween.ValueTo( base.gameObject, iTween.Hash( "from", from, "to", to, "time", time, "easetype", iTween.EaseType.easeOutCubic, "onupdate", "UpdateHighlightScale" ) );
    }

    /// <summary>
    /// The tween may still run after this; UpdateHighlightScale's null check covers that.
    /// </summary>
    protected void DestroyHighlight()
    {
      Destroy( Highlighter );
    }

    void UpdateHighlightScale( Vector3 scale )
    {
      if( Highlighter )
      {
        Highlighter.transform.localScale = scale;
      }
    }

    /// <summary>
    /// Disables every card of ally combatant_i except the one in slot force_slot; with slots 0 to 3
    /// and force_slot 1, only slot 1 stays enabled. Slots with no CardUI or Card are skipped but
    /// still counted, and an index that matches no ally does nothing.
    /// </summary>
    protected void ForceCardPlay( int faction, int combatant_i, int force_slot = 1 )
    {
      List<Combatant> allies = Game.Instance.GetAllies( faction );
      for( int t = 0; t < allies.Count; t++ )
      {
        if( t == combatant_i )
        {
          CombatantCardUI card_ui = allies[ t ].CardUI;
          if( card_ui )
          {
            int i = 0;
            foreach( CombatantCardUI.CardSlot slot in card_ui.CardSlots )
            {
              if( slot.CardUI )
              {
                if( slot.CardUI.Card )
                {
                  slot.CardUI.Card.Disabled = !( i == force_slot );
                }
              }

              ++i;
            }
          }
        }
      }
    }

    /// <summary>
    /// Re-enables every card of ally combatant_i, undoing ForceCardPlay; an index that matches no
    /// ally does nothing.
    /// </summary>
    protected void FreeCardPlay( int faction, int combatant_i )
    {
      List<Combatant> allies = Game.Instance.GetAllies( faction );
      for( int t = 0; t < allies.Count; t++ )
      {
        if( t == combatant_i )
        {
          CombatantCardUI card_ui = allies[ t ].CardUI;
          if( card_ui )
          {
            foreach( CombatantCardUI.CardSlot slot in card_ui.CardSlots )
            {
              if( slot.CardUI )
              {
                if( slot.CardUI.Card )
                {
                  slot.CardUI.Card.Disabled = false;
                }
              }
            }
          }
        }
      }
    }

    // Stuff for any onboarding step that needs fieria's map icon
    virtual protected void TapCampaign()
    {
      // Run by name through Invoke from LeadToDungeon; places a world-space pointer with offset
      // (0, 500) on the campaign map icon.
      MapLocation location = WorldMap.Instance.mapLocations.Find( x => x.location == FrontEnd.MapLocation.Campaign );
      CreateTapHere( location.gameObject, true, new Vector3( 0, 500, 0 ) );
    }
    
    virtual protected void TapDungeon()
    {
      // Targets the icon whose sequence Id matches the first of DungeonManager's open sequences,
      // so at least one open sequence is required.
      DungeonSequenceLocation location = WorldMap.Instance.dungeonSequenceLocations.Find(x => x.dungeonSequence != null && SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id );
      CreateTapHere( location.gameObject, true, new Vector3(0, 50, 0) );
    }
            
    /// <summary>
    /// Runs through Invoke, so it acts only if the state is still SelectDungeon after the delay; it
    /// then points at the first listed dungeon whose onboarding tick is hidden.
    /// </summary>
    void TapDungeonInList()
    {
      if( SM.CurrentState == "SelectDungeon" )
      {
        for( var i = 0; i < FrontEnd.Instance.dungeonsUI.dungeonList.transform.childCount; i++ )
        {
          var dungeonInfoUI = FrontEnd.Instance.dungeonsUI.dungeonList.transform.GetChild(
            i ).GetComponent<CampaignDungeonInfoUI>();
          if( !dungeonInfoUI.onboardingTick.gameObject.activeSelf )
          {
            CreateTapHere( dungeonInfoUI.gameObject );
            break;
          }
        }
      }
    }

    /// <summary>
    /// State-change handler that guides the player from the world map to battle. Each state clears
    /// the previous pointer and sets up the next one, most of them after a 1 s or 2.5 s Invoke
    /// delay. On entering the world map, it also disables the sidebar and heroes buttons and locks
    /// the camera over the campaign icon.
    /// </summary>
    protected void LeadToDungeon( StateMachine.StateChange change )
    {
      if( change.To == "WorldMap" )
      {
        FrontEnd.Instance.SideBar.DisableButton();
        FrontEnd.Instance.HeroesButton.gameObject.DisableButton();
        
        MapLocation location = WorldMap.Instance.mapLocations.Find( x => x.location == FrontEnd.MapLocation.Campaign );
        Vector3 camera_pos = WorldMap.Instance.TouchCamera.transform.position;
        // Only x changes, so the camera keeps its height and depth while lining up with the
        // campaign icon.
        camera_pos.x = location.transform.position.x;
        WorldMap.Instance.TouchCamera.transform.position = camera_pos;
        WorldMap.Instance.TouchCamera.DisableMovement = true;
        // Invoke finds the method by name, so renaming TapCampaign, TapDungeon or TapDungeonInList
        // breaks these calls.
        Invoke( "TapCampaign", 1.0f );
      }
      else if( change.To == "CampaignMap" )
      {
        DestroyTapHere();
        Invoke( "TapDungeon", 1.0f );
      }
      else if( change.To == "SelectDungeon" )
      {
        DestroyTapHere();
        Invoke( "TapDungeonInList", 2.5f );
        FrontEnd.Instance.dungeonsUI.backButton.gameObject.SetActive( false );
      }
      else if( change.To == "ToBattle" )
      {
        // No delay here; the pointer goes straight onto the battle button.
        CreateTapHere( FrontEnd.Instance.dungeonsUI.battleButton.gameObject );
      }
      else if( change.To == "Battle" )
      {
        DestroyTapHere();
      }
    }

    /// <summary>
    /// Focus indicator state read by UpdateFocus in every LateUpdate.
    /// </summary>
    protected UIFocus FocusIndicator;
    protected RectTransform FocusRT;
    protected Vector2 FocusPadding;

    protected GameObject DragIndicator;
  }
}
