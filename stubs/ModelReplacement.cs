// Stand-in for the model replacement API: the suit registry and the body base class that makes the
// replacement models and keeps them on the player. Not the real API.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        /// <summary>Body type by suit name; the host adds that type to a player who puts the suit on.</summary>
        public static readonly Dictionary<string, Type> RegisteredSuits = new Dictionary<string, Type>();

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type) =>
            RegisteredSuits[suitNameToReplace] = type;
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel, replacementModelShadow, replacementViewModel, replacementDeadBody;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            GameObject model = LoadAssetsAndReturnModel();
            replacementModel = Instantiate(model);
            replacementModelShadow = Instantiate(model);
            replacementViewModel = Instantiate(model);
        }

        /// <summary>Puts the models at the player; once it is dead, a dead body is made there.</summary>
        public virtual void LateUpdate()
        {
            Place(replacementModel);
            Place(replacementModelShadow);
            Place(replacementViewModel);
            if (controller && controller.isPlayerDead && !replacementDeadBody)
                Place(replacementDeadBody = Instantiate(LoadAssetsAndReturnModel()));
        }

        private void Place(GameObject model)
        {
            if (!model)
                return;
            model.transform.position = transform.position;
            model.transform.rotation = transform.rotation;
        }

        protected virtual void OnDestroy()
        {
            foreach (GameObject model in new[] { replacementModel, replacementModelShadow, replacementViewModel, replacementDeadBody })
                if (model) Destroy(model);
        }
    }
}
