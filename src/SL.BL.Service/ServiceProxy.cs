using System;
using SL.Model;
using ServiceLocator.Managers;
using SL.Model.UnitOfWorks;
using Base.Log;
using Base.Repository.Repository;
using SL.Model.Custom;
using System.Diagnostics.CodeAnalysis;

namespace SL.BL.Service
{
    #region Delegates

    /// <summary>
    /// Call back to return data back to the GUI
    /// </summary>
    /// <typeparam name="TResponse">Type of model to get back</typeparam>
    /// <param name="t">Data as a Response Wrapper</param>
    public delegate void CallBack<TResponse>(ResponseWrapper<TResponse> t);

    #endregion
}
