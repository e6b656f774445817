namespace StEditor.Infrastructure.Properties
{
    using System;

    /// <summary>
    ///   Класс ресурсов со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("StEditor.Infrastructure.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Function block.
        /// </summary>
        public static string CommentsHeader
        {
            get
            {
                return ResourceManager.GetString("CommentsHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Completion window hint.
        /// </summary>
        public static string CompletionWindow_Hint
        {
            get
            {
                return ResourceManager.GetString("CompletionWindow_Hint", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Для записи значения переменной введите необходимое значение в столбец «Под&quot;готовленное значение». Чтобы записать значения всех переменных – нажмите кнопку «Записать
        ///все ...».
        /// </summary>
        public static string ForceWindow_Help
        {
            get
            {
                return ResourceManager.GetString("ForceWindow_Help", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Not available from current server version.
        /// </summary>
        public static string ForceWindow_LockValue
        {
            get
            {
                return ResourceManager.GetString("ForceWindow_LockValue", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Prepare.
        /// </summary>
        public static string ForceWindow_Prepare
        {
            get
            {
                return ResourceManager.GetString("ForceWindow_Prepare", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Не оба поля введены.
        /// </summary>
        public static string ForceWindow_VariableAndValueMismatch
        {
            get
            {
                return ResourceManager.GetString("ForceWindow_VariableAndValueMismatch", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Write.
        /// </summary>
        public static string ForceWindow_Write
        {
            get
            {
                return ResourceManager.GetString("ForceWindow_Write", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Function block name.
        /// </summary>
        public static string FunctionBlockNameHeader
        {
            get
            {
                return ResourceManager.GetString("FunctionBlockNameHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Function name.
        /// </summary>
        public static string FunctionNameHeader
        {
            get
            {
                return ResourceManager.GetString("FunctionNameHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Initial value.
        /// </summary>
        public static string InitialValueHeader
        {
            get
            {
                return ResourceManager.GetString("InitialValueHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Variable property
        ///is
        ///invalid.
        /// </summary>
        public static string InvalidVariableProperty
        {
            get
            {
                return ResourceManager.GetString("InvalidVariableProperty", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Scope must be set
        ///.
        /// </summary>
        public static string InvalidVariableScope
        {
            get
            {
                return ResourceManager.GetString("InvalidVariableScope", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Add variable to list.
        /// </summary>
        public static string OnlineVariablesContextMenu_AddToList
        {
            get
            {
                return ResourceManager.GetString("OnlineVariablesContextMenu_AddToList", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Clear prepared value.
        /// </summary>
        public static string OnlineVariablesContextMenu_ClearPreparedValue
        {
            get
            {
                return ResourceManager.GetString("OnlineVariablesContextMenu_ClearPreparedValue", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Fixed remove.
        /// </summary>
        public static string OnlineVariablesContextMenu_RemoveFixation
        {
            get
            {
                return ResourceManager.GetString("OnlineVariablesContextMenu_RemoveFixation", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Ordinal number.
        /// </summary>
        public static string OrdinalNumberHeader
        {
            get
            {
                return ResourceManager.GetString("OrdinalNumberHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Program name.
        /// </summary>
        public static string ProgramNameHeader
        {
            get
            {
                return ResourceManager.GetString("ProgramNameHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Remove.
        /// </summary>
        public static string RemoveVariable
        {
            get
            {
                return ResourceManager.GetString("RemoveVariable", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Variable name.
        /// </summary>
        public static string VariableNameHeader
        {
            get
            {
                return ResourceManager.GetString("VariableNameHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Prepared value.
        /// </summary>
        public static string VariablePreparedValueHeader
        {
            get
            {
                return ResourceManager.GetString("VariablePreparedValueHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Property.
        /// </summary>
        public static string VariablePropertyHeader
        {
            get
            {
                return ResourceManager.GetString("VariablePropertyHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Scope.
        /// </summary>
        public static string VariableScopeHeader
        {
            get
            {
                return ResourceManager.GetString("VariableScopeHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Variable type.
        /// </summary>
        public static string VariableTypeHeader
        {
            get
            {
                return ResourceManager.GetString("VariableTypeHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Actual value.
        /// </summary>
        public static string VariableValueHeader
        {
            get
            {
                return ResourceManager.GetString("VariableValueHeader", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на Void return type.
        /// </summary>
        public static string VoidReturnType
        {
            get
            {
                return ResourceManager.GetString("VoidReturnType", resourceCulture);
            }
        }
    }
}
