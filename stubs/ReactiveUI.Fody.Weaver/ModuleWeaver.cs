// Replacement for the ReactiveUI.Fody package's weaver (not served by the registry): rewrites the
// setter of every [Reactive] auto-property of a ReactiveObject into
// this.RaiseAndSetIfChanged(ref <X>k__BackingField, value, "X"). Properties with their own bodies
// are left alone.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    private const string ReactiveAttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";
    private const string ReactiveObjectInterfaceName = "ReactiveUI.IReactiveObject";

    /// <summary>
    /// This weaver rewrites only [Reactive] setters. ReactiveUI.Fody also rewrites the getters of
    /// [ObservableAsProperty] properties, but here those are left alone, and ToPropertyEx fills
    /// their backing fields at runtime instead.
    /// </summary>
    public override void Execute()
    {
        MethodReference raiseAndSetIfChanged = null;
        foreach (var type in ModuleDefinition.GetTypes())
        {
            foreach (var property in type.Properties)
            {
                if (!property.CustomAttributes.Any(a => a.AttributeType.FullName == ReactiveAttributeName))
                {
                    continue;
                }
                var backingField = type.Fields.FirstOrDefault(f => f.Name == "<" + property.Name + ">k__BackingField");
                if (backingField == null || property.SetMethod == null || !property.SetMethod.HasBody)
                {
                    continue;
                }
                if (!ImplementsReactiveObject(type))
                {
                    WriteError($"[Reactive] on {type.FullName}.{property.Name}: the type is not a ReactiveObject.");
                    continue;
                }
                if (raiseAndSetIfChanged == null)
                {
                    raiseAndSetIfChanged = FindRaiseAndSetIfChanged();
                }
                WeaveSetter(type, property, backingField, raiseAndSetIfChanged);
            }
        }
    }

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    public override bool ShouldCleanReference => false;

    private void WeaveSetter(TypeDefinition type, PropertyDefinition property, FieldDefinition backingField,
        MethodReference raiseAndSetIfChanged)
    {
        TypeReference selfType = type;
        FieldReference fieldReference = backingField;
        if (type.HasGenericParameters)
        {
            var instance = new GenericInstanceType(type);
            foreach (var parameter in type.GenericParameters)
            {
                instance.GenericArguments.Add(parameter);
            }
            selfType = instance;
            fieldReference = new FieldReference(backingField.Name, backingField.FieldType, instance);
        }

        var call = new GenericInstanceMethod(ModuleDefinition.ImportReference(raiseAndSetIfChanged));
        call.GenericArguments.Add(selfType);
        call.GenericArguments.Add(property.PropertyType);

        var body = property.SetMethod.Body;
        body.Instructions.Clear();
        body.ExceptionHandlers.Clear();
        body.Variables.Clear();
        var il = body.GetILProcessor();
        il.Append(il.Create(OpCodes.Ldarg_0));
        il.Append(il.Create(OpCodes.Ldarg_0));
        il.Append(il.Create(OpCodes.Ldflda, fieldReference));
        il.Append(il.Create(OpCodes.Ldarg_1));
        il.Append(il.Create(OpCodes.Ldstr, property.Name));
        il.Append(il.Create(OpCodes.Call, call));
        il.Append(il.Create(OpCodes.Pop));
        il.Append(il.Create(OpCodes.Ret));
        property.SetMethod.DebugInformation.SequencePoints.Clear();
        WriteDebug($"Woven {type.FullName}.{property.Name}");
    }

    private MethodReference FindRaiseAndSetIfChanged()
    {
        var extensions = FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions");
        return extensions.Methods.Single(m => m.Name == "RaiseAndSetIfChanged"
            && m.GenericParameters.Count == 2 && m.Parameters.Count == 4);
    }

    private static bool ImplementsReactiveObject(TypeDefinition type)
    {
        while (type != null)
        {
            if (type.Interfaces.Any(i => i.InterfaceType.FullName == ReactiveObjectInterfaceName))
            {
                return true;
            }
            type = type.BaseType?.Resolve();
        }
        return false;
    }
}
