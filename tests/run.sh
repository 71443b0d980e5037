#!/usr/bin/env bash
# Builds Fixmp.exe and the stand-ins in stubs/, then runs each case against Fixmp.exe under Mono
# as a user does, each in a fresh temporary folder. Ends with "N passed, N failed".
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/Fixmp.csproj" -nologo -v q || exit 1
gcc -shared -fPIC -Wall -o "$root/stubs/libcwbcore.so" "$root/stubs/cwbcore.c" || exit 1
export MONO_IOMAP=all LD_LIBRARY_PATH="$root/stubs" PATH="$root/stubs:$PATH"
exec < /dev/null
passed=0 failed=0

# The install folder has a non-ASCII name, so every case checks that the path arrives intact.
check() {
    local name=$1; shift
    tmp=$(mktemp -d) inst="$tmp/inst-é" work="$tmp/work"
    mkdir "$inst" "$work"
    export CWB_INSTALL_PATH=$inst MSIEXEC_STATE="$tmp/state"
    if "$@"; then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        echo "FAIL: $name"
        sed 's/^/    /' "$tmp/out" 2> /dev/null
    fi
    rm -rf "$tmp"
}
fixmp() { (cd "$work" && mono "$root/bin/Debug/net48/Fixmp.exe" "$@") > "$tmp/out" 2>&1; }
says() { grep -qF -- "$1" "$tmp/out"; }
files() { (cd "$tmp" && find inst-é work -type f -exec md5sum {} + | sort); }
# package NAME CONTENT: makes $tmp/NAME.msi, which installs provider.dll holding CONTENT.
package() {
    mkdir "$tmp/$1" && echo "$2" > "$tmp/$1/provider.dll" &&
        (cd "$tmp/$1" && wixl -o "$tmp/$1.msi" "$root/tests/mp.wxs")
}
# The machine as the program expects it: the old package installed, the new one in the working folder.
installed() {
    package old old && package new new && cp "$tmp/old.msi" "$inst/mp.msi" && cp "$tmp/new.msi" "$work/mp.msi" &&
        msiexec /i "$inst/mp.msi" INSTALLDIR="$inst"
}

help_only() {
    echo old > "$inst/mp.msi" && echo new > "$work/mp.msi" && files > "$tmp/before" &&
        fixmp anything && says "This program will perform the following steps:" && files | cmp -s - "$tmp/before"
}
check "any argument prints the help and changes nothing" help_only

# Failures before anything is changed
no_install_path() { unset CWB_INSTALL_PATH; fixmp && says "Install Path.  RC: "; }
no_old_package() { echo new > "$work/mp.msi" && fixmp && says "Unable to find file $inst\\mp.msi."; }
no_new_package() { echo old > "$inst/mp.msi" && fixmp && says "Unable to find file $work\\mp.msi."; }
backup_refused() {
    echo old > "$inst/mp.msi" && echo new > "$work/mp.msi" && echo saved > "$inst/mp.msi.sav" && files > "$tmp/before" &&
        fixmp <<< N && says "Unable to save a backup copy of $inst\\mp.msi.sav." && files | cmp -s - "$tmp/before"
}
folder_removed() {
    (cd "$work" && rmdir "$work" && mono "$root/bin/Debug/net48/Fixmp.exe") > "$tmp/out" 2>&1 &&
        says "An unexpected exception occurred when trying to retrieve the current directory.  Processing failed."
}
in_install_folder() {
    installed && files > "$tmp/before" && (cd "$inst" && mono "$root/bin/Debug/net48/Fixmp.exe") > "$tmp/out" 2>&1 &&
        says "Unable to replace $inst\\mp.msi with itself" && files | cmp -s - "$tmp/before"
}
check "no install path" no_install_path
check "no mp.msi in the install folder" no_old_package
check "no mp.msi in the working folder" no_new_package
check "an old backup kept when answered N" backup_refused
check "started in the install folder changes nothing" in_install_folder
check "a removed working folder is reported" folder_removed

# The replacement
replaced() {
    installed && fixmp && says "Installation complete." && [ "$(cat "$inst/provider.dll")" = new ] &&
        cmp -s "$inst/mp.msi" "$tmp/new.msi" && cmp -s "$inst/mp.msi.sav" "$tmp/old.msi"
}
backup_overwritten() {
    installed && echo saved > "$inst/mp.msi.sav" && fixmp <<< $'maybe\nY' &&
        [ "$(grep -c "already exists.  Overwrite it (Y/N)?" "$tmp/out")" = 2 ] &&
        says "Installation complete." && cmp -s "$inst/mp.msi.sav" "$tmp/old.msi"
}
not_installed() {
    installed && msiexec /x "$inst/mp.msi" && fixmp &&
        says "Uninstall of msi file $inst\\mp.msi failed with return code 1." && cmp -s "$inst/mp.msi" "$tmp/old.msi"
}
install_failed() {
    installed && echo "no package" > "$work/mp.msi" && fixmp &&
        says "Install of msi file $work\\mp.msi failed with return code 1." &&
        says "WARNING: original file" && says "is no longer installed."
}
check "the installed provider is replaced" replaced
check "an old backup overwritten after Y, asked again on other input" backup_overwritten
check "an uninstall that fails stops before the copy" not_installed
check "an install that fails warns" install_failed

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
