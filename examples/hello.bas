' hello.bas: the first program
name = "world"
Print "Hello, " + name
n = 6
n += 4
Print (n - 1) * 2
End
