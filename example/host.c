/*
 * The native host: starts .NET through hostfxr, takes function pointers to the library's
 * [UnmanagedCallersOnly] exports and runs one scenario through them. Objects cross as handles.
 *
 * Usage: host <folder of VellaTro.dotNet.dll> <text>
 */
#include <dlfcn.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#include <coreclr_delegates.h>
#include <hostfxr.h>
#include <nethost.h>

typedef intptr_t handle_t;

/* System.Reflection.BindingFlags: Instance | Public | CreateInstance */
#define CREATE_INSTANCE_FLAGS (0x4 | 0x10 | 0x200)

static load_assembly_and_get_function_pointer_fn load_function;
static char assembly_path[PATH_MAX];

static void *get_export(const char *type_name, const char *method_name)
{
    char qualified_name[256];
    void *function = NULL;
    snprintf(qualified_name, sizeof qualified_name, "%s, VellaTro.dotNet", type_name);
    int rc = load_function(assembly_path, qualified_name, method_name, UNMANAGEDCALLERSONLY_METHOD, NULL, &function);
    if (rc != 0 || function == NULL)
    {
        fprintf(stderr, "cannot get %s.%s (0x%x)\n", type_name, method_name, rc);
        exit(1);
    }
    return function;
}

static int start_runtime(const char *folder)
{
    char_t hostfxr_path[PATH_MAX];
    size_t size = sizeof hostfxr_path / sizeof(char_t);
    char config_path[PATH_MAX];
    hostfxr_handle context = NULL;

    if (get_hostfxr_path(hostfxr_path, &size, NULL) != 0)
    {
        return 0;
    }
    void *hostfxr = dlopen(hostfxr_path, RTLD_LAZY | RTLD_LOCAL);
    if (hostfxr == NULL)
    {
        return 0;
    }
    hostfxr_initialize_for_runtime_config_fn initialize = (hostfxr_initialize_for_runtime_config_fn)dlsym(hostfxr, "hostfxr_initialize_for_runtime_config");
    hostfxr_get_runtime_delegate_fn get_delegate = (hostfxr_get_runtime_delegate_fn)dlsym(hostfxr, "hostfxr_get_runtime_delegate");
    hostfxr_close_fn close_context = (hostfxr_close_fn)dlsym(hostfxr, "hostfxr_close");

    snprintf(config_path, sizeof config_path, "%s/VellaTro.dotNet.runtimeconfig.json", folder);
    snprintf(assembly_path, sizeof assembly_path, "%s/VellaTro.dotNet.dll", folder);
    if (initialize(config_path, NULL, &context) != 0 || context == NULL)
    {
        return 0;
    }
    int rc = get_delegate(context, hdt_load_assembly_and_get_function_pointer, (void **)&load_function);
    close_context(context);
    return rc == 0 && load_function != NULL;
}

int main(int argc, char **argv)
{
    if (argc < 3)
    {
        fprintf(stderr, "usage: %s <library folder> <text>\n", argv[0]);
        return 2;
    }
    if (!start_runtime(argv[1]))
    {
        fprintf(stderr, "cannot start the .NET runtime\n");
        return 1;
    }

    handle_t (*create_string)(const char *) = get_export("Interop.StringExports", "CreateStringFromPlatform");
    char *(*to_ansi)(handle_t) = get_export("Interop.StringExports", "ToAnsiHandle");
    unsigned char (*free_buffer)(char *) = get_export("Interop.StringExports", "FreeBuffer");
    handle_t (*get_clr_type)(handle_t) = get_export("Interop.AssemblyInterop", "GetClrType");
    handle_t (*invoke_member_of)(handle_t, handle_t, int32_t, handle_t, handle_t) = get_export("Interop.TypeExports", "InvokeMemberOf");
    handle_t (*invoke_method)(handle_t, handle_t, handle_t, handle_t) = get_export("Interop.NativeExports", "InvokeMethodByName");
    int32_t (*get_int32_property)(handle_t, handle_t) = get_export("Interop.NativeExports", "GetInt32Property");
    handle_t (*get_string_value)(handle_t) = get_export("Interop.NativeExports", "GetStringValue");
    void (*release)(handle_t) = get_export("Interop.NativeExports", "ReleaseHandle");
    handle_t (*last_exception)(void) = get_export("Interop.ExceptionExports", "GetLastClrException");
    handle_t (*get_message)(handle_t) = get_export("Interop.ExceptionExports", "GetMessage");

    handle_t type_name = create_string("System.Text.StringBuilder");
    handle_t empty = create_string("");
    handle_t method_name = create_string("Append");
    handle_t parameter_types = create_string("System.String");
    handle_t property_name = create_string("Length");
    handle_t text = create_string(argv[2]);

    handle_t type = get_clr_type(type_name);
    handle_t builder = invoke_member_of(type, empty, CREATE_INSTANCE_FLAGS, 0, 0);
    handle_t appended = invoke_method(builder, method_name, parameter_types, text);
    int32_t length = get_int32_property(builder, property_name);
    handle_t result = get_string_value(builder);

    int status = 0;
    if (result == 0)
    {
        handle_t exception = last_exception();
        handle_t message = get_message(exception);
        char *message_text = to_ansi(message);
        fprintf(stderr, "failed: %s\n", message_text ? message_text : "(no error)");
        free_buffer(message_text);
        release(message);
        release(exception);
        status = 1;
    }
    else
    {
        char *result_text = to_ansi(result);
        printf("StringBuilder holds \"%s\" (%d chars)\n", result_text, length);
        free_buffer(result_text);
    }

    handle_t handles[] = { result, appended, builder, type, text, property_name, parameter_types, method_name, empty, type_name };
    for (size_t i = 0; i < sizeof handles / sizeof handles[0]; i++)
    {
        release(handles[i]);
    }
    return status;
}
